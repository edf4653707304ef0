using System.Numerics;

namespace GameSim;

/// <summary>
/// Per-tick player intent, produced by the client each fixed tick.
/// </summary>
public struct InputCommand
{
    /// <summary>
    /// Tick the sim produced this intent on.
    /// </summary>
    public uint Tick;       // the sim tick this intent was produced on
    public float MoveX;      // camera-relative, world axes; magnitude <= 1
    public float MoveZ;
    public float AimX;
    public float AimY;
    public float AimZ;
    public float DodgeDirX;  // dodge direction (camera-relative)
    public float DodgeDirZ;
    public Buttons Pressed;
    public Buttons Held;

    /// <summary>
    /// The small threshold treats tiny stick noise as no input.
    /// </summary>
    public readonly bool HasMove => MoveX * MoveX + MoveZ * MoveZ > 0.0001f;
    public readonly bool HasAim => AimX * AimX + AimZ * AimZ > 0.0001f;
    public readonly bool HasDodgeDir => DodgeDirX * DodgeDirX + DodgeDirZ * DodgeDirZ > 0.0001f;

    /// <summary>
    /// Tests any of the given flags, so a combined mask is true when one of them is set.
    /// </summary>
    public readonly bool WasPressed(Buttons b) => (Pressed & b) != 0;
    public readonly bool IsHeld(Buttons b) => (Held & b) != 0;
}
