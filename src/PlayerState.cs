using System.Collections.Generic;
using System.Numerics;

namespace GameSim;

/// 플레이어 한 명의 모든 상태. 서버와 예측 클라가 같은 구조를 쓴다.
public sealed class PlayerState
{
    public int Id;
    public Vector3 Position;
    public Vector3 Velocity;
    public Vector3 SpawnPosition;
    public Vector3 LastHitDir;
    public float Hp = SimConfig.MaxHp;
    public ConditionType Condition; // 상태이상
    public float ConditionTime;
    public float ConditionDuration;
    public int LastHitByPlayerId = -1;
    public bool ThrownRecovered;

    public AttackPhase AttackPhase;
    public AttackKind CurrentAttack;
    public float AttackTime;
    public float AttackHoldTime;   // 공격키를 누르고 있는 시간.
    public int ComboIndex;         // 0/1/2 → 다음이 1타/2타/피니셔
    public bool ComboQueued;
    /// <summary>
    /// This must be emptied for each new attack. Otherwise a target hit earlier would be skipped
    /// again.
    /// </summary>
    public readonly HashSet<int> HitVictims = new();  // 한 공격의 active 동안 이미 맞힌 대상

    // 보유한 무기(3슬롯) + 현재 활성 슬롯(0~2). 무기 교체로 순환.
    public readonly WeaponType[] Loadout = { WeaponType.PlasmaSword, WeaponType.Smg, WeaponType.Revolver };
    public int ActiveSlot;                 // 현재 들고 있는 슬롯 인덱스
    public float WeaponSwitchLock;         // 교체 직후 잠금 시간.
    // 무기별 잔탄. SMG=총알 개수 / Revolver+Shotgun=실린더 발수 / Rail=충전 샷 수.
    public int SmgAmmo = SmgSpec.MagSize;
    public int HandGunAmmo = HandGunSpec.MagSize;
    public int RevolverAmmo = RevolverSpec.MagSize;
    public int ShotgunAmmo = ShotgunSpec.MagSize;
    public int RailAmmo = RailSpec.MagSize;
    public float ReloadTimer;      // >0이면 탄창 교체 중
    /// <summary>
    /// The -1000 tick defaults read as "long ago", so cooldown checks against them pass from the
    /// first tick.
    /// </summary>
    public int LastShotTick = -1000;
    public int ShotIndex;          // 연사 탄퍼짐 오프셋 인덱스
    public Vector3 LastShotFrom, LastShotHit;  // 마지막 사격 비주얼(시작점/명중점)
    public float RailCharge;       // 0..1 충전률
    public bool RailCharging;      // 충전 중
    public bool GuardActive;       // 가드 유지 중

    /// <summary>
    /// The slot is clamped, so an out-of-range ActiveSlot (for example from a snapshot byte) still
    /// picks slot 0 or 2 instead of throwing.
    /// </summary>
    public WeaponType ActiveWeapon => Loadout[System.Math.Clamp(ActiveSlot, 0, Loadout.Length - 1)];
    public void SetLoadout(WeaponType left, WeaponType middle, WeaponType right)
    {
        Loadout[0] = left; Loadout[1] = middle; Loadout[2] = right; ActiveSlot = 0;
        WeaponSwitchLock = 0f;
        GuardActive = false;
        Ranged.RefillAll(this);
        Combat.CancelAttack(this);
    }
    public int AttackWaveIndex;    // 검 공격 웨이브 인덱스.

    // SP — 장기/블로킹(터틀)을 막는 밸런스 리소스.
    public float Sp = SimConfig.MaxSp;
    public bool SpRegenBlocked;    // 회복 중단
    public bool SpentSpThisTick;

    /// <summary>
    /// Spending is all or nothing. With Sp 5 and cost 10, nothing is taken and the call returns
    /// false.
    /// </summary>
    public bool TrySpendSp(float cost) { if (Sp < cost) return false; Sp -= cost; SpentSpThisTick = true; return true; }
    /// <summary>
    /// The drain assumes 60 ticks per second. A rate of 30 per second removes 0.5 each tick, and Sp
    /// never goes below zero.
    /// </summary>
    public void DrainSp(float perSecond) { Sp = System.MathF.Max(0f, Sp - perSecond * SimConfig.Dt); SpentSpThisTick = true; }
    /// <summary>
    /// No regeneration happens on a tick where SP was spent or drained, so spending and
    /// regeneration never overlap in one tick. Regeneration caps at MaxSp.
    /// </summary>
    public void RegenSp() { if (SpRegenBlocked || SpentSpThisTick) return; Sp = System.MathF.Min(SimConfig.MaxSp, Sp + SimConfig.SpRegenPerSec * SimConfig.Dt); }

    public MovementState State;
    public float StateTime;
    public bool AirborneFromJump;     // 현재 공중 상태가 점프에서 시작했나
    public bool JumpStartedFromSprint;// 그 공중이 달리기에서 이륙했나
    public bool PrevSprintHeld;     // 직전 틱 달리기 버튼 상태(에지 감지)
    public int Deaths;             // 죽은 횟수
    public float LastDamageTaken;
    public bool SprintActive;         // 달리기 중
    public bool WallJumpLock;         // 벽점프 잠금
    public float WallStickArrivalSpeed; // 벽 접촉 순간의 수평 속도
    public float FacingYaw;        // 캐릭터가 바라보는 방향(렌더/히트 스폰)
    public bool TouchingWall;      // 이동 충돌이 밀어낸 벽 면이 닿은 상태
    public Vector3 WallNormal;     // 닿은 벽 면의 법선
    public Vector3 PrevPosition;   // 직전 틱 위치
    public float SupportY;         // 지지면 높이
    public Vector3 PreCollisionHorizontalVel; // 이동 충돌 전 수평 속도
    public float DodgeDirX, DodgeDirZ;  // 대시 방향(월드축)
    public int LastDodgeStartTick = -1000;
    /// <summary>
    /// -1 means no buffered input.
    /// </summary>
    public int JumpBufferedAtTick = -1;  // 점프 입력이 버퍼된 틱
    public int DodgeBufferedAtTick = -1;
    public int ShieldBlockTick = -1000;
    public int BoundUntilTick = -1000;
    public int BindTargetId = -1;
    public int DashChainUntilTick = -1;  // 대시 체인 창 종료 틱
    public int LastSkillCastTick = -1000;
    public SkillType EquippedSkill; // 장착 특수
    public bool SkillActive;      // 지속형 특수 활성
    public float SkillTimer;
    // 앵커 단계.
    public byte AnchorPhase;
    public Vector3 AnchorPoint;
}
