namespace Daltarel.Core.Engine;

public enum ScreenKind { Grid, Develop }

/// <summary>Crop handle identity: eight resize handles, move from inside.</summary>
public enum CropHandle { Body, TopLeft, Top, TopRight, Right, BottomRight, Bottom, BottomLeft, Left }

public enum OrientAction { Right, Left, FlipH, FlipV, Reset }
