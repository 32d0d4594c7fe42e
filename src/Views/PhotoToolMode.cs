namespace Drametia.Views;

/// <summary>The photo tool the user picks from the menu.</summary>
public enum PhotoToolMode { RemoveBackground, ReduceSize, Resize, PngToSvg, PngToIco }
