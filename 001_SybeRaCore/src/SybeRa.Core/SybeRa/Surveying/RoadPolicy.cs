namespace SybeRa.Core;


public enum ImageFileFormat { Png, Jpeg }

public enum ImageProcessingMode { Whole, PixelCrop, Canvas }
