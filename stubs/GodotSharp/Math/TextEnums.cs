// Stand-in for Godot's engine API (stubs/GodotSharp): text layout enums (alignment, autowrap, justification, direction, orientation).
// Lets the stand-in's own files name TextServer's enums bare (as the api list prints them) as well as qualified.
global using static Godot.TextServer;
using System;

namespace Godot;

public enum HorizontalAlignment { Left, Center, Right, Fill }

public enum VerticalAlignment { Top, Center, Bottom, Fill }

/// <summary>Godot's TextServer; only its enums are used.</summary>
public abstract class TextServer
{
    private protected TextServer() { }

    public enum AutowrapMode { Off, Arbitrary, Word, WordSmart }

    [Flags]
    public enum JustificationFlag : long
    {
        None = 0, Kashida = 1, WordBound = 2, TrimEdgeSpaces = 4, AfterLastTab = 8, SkipLastLine = 16,
        SkipLastLineWithVisibleChars = 32, DoNotSkipSingleLine = 64,
    }

    public enum Direction { Auto, Ltr, Rtl, Inherited }

    public enum Orientation { Horizontal, Vertical }
}
