using System.Numerics;

namespace GameSim;

/// 원거리 무기 스펙: SMG / Revolver / Shotgun.
public static class SmgSpec
{
    public const float Damage = 8f;
    /// <summary>
    /// At the 60-ticks-per-second step used for SP, 8 ticks between shots gives 7.5 shots per
    /// second.
    /// </summary>
    public const int RofTicks = 8;
    public const int MagSize = 30;
    public const float ReloadTime = 2.0f;
    public const float Range = 45f;
    public const float MoveMult = 0.9f;
    // 연사 탄퍼짐 오프셋
    public static readonly (float x, float y)[] Spread =
    {
        (0f, 0f), (0.014f, 0.008f), (-0.012f, 0.014f), (0.008f, -0.01f)
    };
}

public static class RevolverSpec
{
    // 손총(Revolver). 펠릿 4발, 넉백 있음.
    public const float DamagePerPellet = 11f;
    public const int RofTicks = 50;
    public const int MagSize = 7;
    public const float ReloadTime = 3.0f;
    public const float Range = 25f;
    public const float MoveMult = 0.85f;
    public const float KnockbackForce = 2.6f;
    // 분산 4발: 중심은 정확하고 나머지는 좁게 퍼진다.
    public static readonly (float x, float y)[] Pellets =
    {
        (0f, 0f), (0.032f, 0.024f), (-0.032f, 0.024f), (0f, -0.036f)
    };
}

public static class ShotgunSpec
{
    // 오토샷건(Shotgun).
    public const float DamagePerPellet = 9f;
    public const int RofTicks = 50;
    public const int MagSize = 8;
    public const float ReloadTime = 2.8f;
    public const float Range = 18f;   // 산탄 유효 사정 거리
    public const float MoveMult = 0.82f;
    public const float KnockbackForce = 1.6f;
    // 펠릿 분산 오프셋(5발).
    public static readonly (float x, float y)[] Pellets =
    {
        (0f, 0f),
        (0.055f, 0.022f), (-0.055f, 0.022f),
        (0.03f, -0.03f), (-0.03f, -0.03f)
    };
}
