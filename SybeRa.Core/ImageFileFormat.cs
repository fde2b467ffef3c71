/*
 * Saved image formats, PNG or JPEG, and the image processing modes.
 */
namespace SybeRa.Core;


public enum ImageFileFormat { Png, Jpeg }

public enum ImageProcessingMode { None, Square, PixelCrop, WorldFrame }
