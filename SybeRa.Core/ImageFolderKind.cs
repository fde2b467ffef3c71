/*
 * Image folder choice: beside the drawing or in a fixed location.
 */
namespace SybeRa.Core;


public enum ImageFolderKind { BesideDrawing, Fixed }
