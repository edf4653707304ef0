namespace GameSim;

/// <summary>One kit's attack stats. Missing entries mean the kit has no such move.</summary>
public sealed class MeleeKit
{
    /// <summary>
    /// Must have at least one step; the buffer check uses Length - 1.
    /// </summary>
    public required AttackSpec[] Combo;    // the weak chain (steps chain on buffered press)
    public required AttackSpec Strong;
    /// <summary>
    /// A null value means no such move; TryStartAttack checks this before starting it.
    /// </summary>
    public AttackSpec? JumpAtk;
    public AttackSpec? DashAtk;
    public float LungeSpeed = Sword.DashLungeSpeed;
    public bool HasGuard;                  // hold Special to parry a hit into a stun
    public bool StrongLunges;              // heavy attack keeps pushing forward during windup and active
    public bool DashIsLunge = true;        // dash attack keeps pushing forward during windup and active
    /// <summary>
    /// Not read by the code here.
    /// </summary>
    public int StrongSpins = 1;
    public float MoveMult = 1f;
}
