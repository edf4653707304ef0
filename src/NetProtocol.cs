/*
 * Serializes the game's network messages with BinaryWriter and reads them back with BinaryReader.
 * It handles per-tick input commands, batches of them, world snapshots with per-player input acks,
 * the auth request and response, and a loadout change. No message carries a type tag or field
 * lengths, so each reader must consume fields in exactly the order and width its writer produced.
 * A field added on one side must be added at the same position on the other. Single and batched
 * inputs share the ReadOne decoder, and ApplyWorld updates a local SimWorld in place, adding
 * players that appear and removing those that vanish.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;

namespace GameSim;

/// 클라-서버 간 메시지 포맷.
public static class NetProtocol
{
    public const int Port = 7777;
    public const string Key = "zone13"; // 알파용 단일 채널 공용 키

    // ---- 입력 (C->S, ~30Hz) ----
    // 이동/조준 방향은 입력 시점에 클라가 world 좌표로 계산해서 보낸다. 서버는 카메라를 모른다.
    public static byte[] WriteInput(in InputCommand c)
    {
        // 이동은 MoveX/MoveZ로 싣고, 대시 방향은 DodgeDirX/DodgeDirZ로 따로 싣는다.
        using var ms = new MemoryStream(48);
        // Each input record is 40 bytes: the tick, Held and Pressed as 32-bit values, then seven
        // floats. ReadOne reads them back in this order, so Tick must serialize as four bytes.
        using var w = new BinaryWriter(ms);
        w.Write(c.Tick);
        w.Write((uint)c.Held);
        w.Write((uint)c.Pressed);
        w.Write(c.MoveX); w.Write(c.MoveZ);
        w.Write(c.AimX); w.Write(c.AimY); w.Write(c.AimZ);
        w.Write(c.DodgeDirX); w.Write(c.DodgeDirZ);
        return ms.ToArray();
    }
    /// <summary>
    /// Reads one record from the front of data and ignores trailing bytes; a buffer shorter than 40
    /// bytes makes BinaryReader throw EndOfStreamException.
    /// </summary>
    public static InputCommand ReadInput(byte[] data)
    {
        using var ms = new MemoryStream(data);
        using var r = new BinaryReader(ms);
        return ReadOne(r);
    }

    /// <summary>
    /// Shared decoder for WriteInput and WriteInputBatch records; the order of these reads is the
    /// wire layout both writers must match.
    /// </summary>
    static InputCommand ReadOne(BinaryReader r) => new()
    {
        Tick = r.ReadUInt32(), Held = (Buttons)r.ReadUInt32(), Pressed = (Buttons)r.ReadUInt32(),
        MoveX = r.ReadSingle(), MoveZ = r.ReadSingle(),
        AimX = r.ReadSingle(), AimY = r.ReadSingle(), AimZ = r.ReadSingle(),
        DodgeDirX = r.ReadSingle(), DodgeDirZ = r.ReadSingle(),
    };

    // ---- 입력 배치 (C->S, 30Hz) — 패킷 유실 방어 ----
    // 클라가 최근 여러 tick의 입력(특히 Pressed 에지)을 한 패킷에 묶어 보낸다. 입력 하나만 보내면
    // 패킷이 드롭될 때 그 입력이 통째로 사라진다. 여러 개를 묶어 보내면 복구된다.
    // 포맷: [u8 개수][입력 N ...]
    public static byte[] WriteInputBatch(IReadOnlyList<InputCommand> cmds)
    {
        // The capacity is only an initial size hint, and MemoryStream grows if the records need
        // more.
        using var ms = new MemoryStream(16 + cmds.Count * 44);
        using var w = new BinaryWriter(ms);
        // The count travels as one byte, so a batch must hold at most 255 commands for
        // ReadInputBatch to see them all.
        w.Write((byte)cmds.Count);
        foreach (var c in cmds)
        {
            // Uses the same field order as WriteInput, so each entry decodes with ReadOne.
            w.Write(c.Tick);
            w.Write((uint)c.Held); w.Write((uint)c.Pressed);
            w.Write(c.MoveX); w.Write(c.MoveZ);
            w.Write(c.AimX); w.Write(c.AimY); w.Write(c.AimZ);
            w.Write(c.DodgeDirX); w.Write(c.DodgeDirZ);
        }
        return ms.ToArray();
    }
    public static List<InputCommand> ReadInputBatch(byte[] data)
    {
        using var ms = new MemoryStream(data);
        using var r = new BinaryReader(ms);
        // A count of 0 returns an empty list, and a count larger than the entries present throws
        // EndOfStreamException partway through.
        int n = r.ReadByte();
        var list = new List<InputCommand>(n);
        for (int i = 0; i < n; i++) list.Add(ReadOne(r));
        return list;
    }

    // ---- 상태 (S->C, 30Hz) ----
    static void WriteV3(BinaryWriter w, Vector3 v) { w.Write(v.X); w.Write(v.Y); w.Write(v.Z); }
    static Vector3 ReadV3(BinaryReader r) => new(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());

    // inputAcks: 플레이어별 "서버가 마지막으로 적용한 입력 tick".
    // 입력을 배치로 보내므로 여러 개가 한 번에 처리될 수 있어, 마지막으로 적용한 tick을 실어 보낸다.
    public static byte[] WriteWorld(SimWorld world, IReadOnlyDictionary<int, uint>? inputAcks = null)
    {
        // 상태이상(Condition/ConditionTime)도 함께 싣는다 → 원격 플레이어에 상태이상 비주얼 재생.
        using var ms = new MemoryStream(512);
        // Layout: tick, a player-count byte, one fixed-order record per player, then a touchdown
        // flag and an optional touchdown block. ApplyWorld reads the same sequence.
        using var w = new BinaryWriter(ms);
        w.Write(world.Tick);
        w.Write((byte)world.Players.Count);
        foreach (var (id, p) in world.Players)
        {
            w.Write(id);
            // Players without an entry get ack 0, and so does every player when inputAcks is null.
            w.Write(inputAcks != null && inputAcks.TryGetValue(id, out var ack) ? ack : 0u); // 마지막으로 적용한 입력 tick
            WriteV3(w, p.Position); WriteV3(w, p.Velocity);
            w.Write(p.FacingYaw); w.Write(p.Hp); w.Write(p.Sp);
            w.Write((byte)p.State); w.Write(p.StateTime);
            w.Write((byte)p.Condition); w.Write(p.ConditionTime); w.Write(p.ConditionDuration);
            w.Write((byte)p.AttackPhase); w.Write((byte)p.CurrentAttack); w.Write(p.AttackTime); w.Write((byte)p.ComboIndex);
            // The loadout is written as exactly three slot bytes, matching the three-element
            // PlayerState.Loadout array.
            w.Write((byte)p.ActiveSlot); for (int i = 0; i < 3; i++) w.Write((byte)p.Loadout[i]); w.Write(p.WeaponSwitchLock);
            // Ammo counts are narrowed to 16-bit shorts and read back with ReadInt16.
            w.Write((short)p.SmgAmmo); w.Write((short)p.HandGunAmmo); w.Write((short)p.RevolverAmmo); w.Write((short)p.ShotgunAmmo); w.Write((short)p.RailAmmo);
            w.Write(p.ReloadTimer);
            // Only the low byte of ShotIndex is sent, so the client sees it modulo 256; for
            // example, 260 arrives as 4.
            w.Write(p.LastShotTick); w.Write((byte)(p.ShotIndex & 0xFF)); WriteV3(w, p.LastShotFrom); WriteV3(w, p.LastShotHit);
            w.Write(p.RailCharge); w.Write(p.RailCharging);
            w.Write(p.GuardActive);
            // 스킬 비주얼.
            w.Write(p.SkillActive); w.Write((byte)p.EquippedSkill); w.Write(p.SkillTimer);
            w.Write(p.AnchorPhase); WriteV3(w, p.AnchorPoint);
            w.Write(p.BoundUntilTick); w.Write(p.BindTargetId);
            w.Write(p.LastSkillCastTick); w.Write(p.ShieldBlockTick);
            // 리스폰 이펙트/넉백.
            w.Write(p.Deaths); w.Write(p.LastDamageTaken); w.Write(p.LastHitByPlayerId);
            WriteV3(w, p.LastHitDir);
            // 이동 연계 상태.
            w.Write(p.SprintActive); w.Write(p.AirborneFromJump); w.Write(p.JumpStartedFromSprint);
            w.Write(p.WallJumpLock);
            // 대시 방향/시점.
            w.Write(p.DodgeDirX); w.Write(p.DodgeDirZ); w.Write(p.LastDodgeStartTick);
            // 스폰 위치.
            WriteV3(w, p.SpawnPosition);
            // 직전 틱 상태/입력 버퍼/벽 접촉.
            w.Write(p.PrevSprintHeld); w.Write(p.JumpBufferedAtTick); w.Write(p.DodgeBufferedAtTick);
            w.Write(p.TouchingWall); WriteV3(w, p.WallNormal); w.Write(p.WallStickArrivalSpeed);
            WriteV3(w, p.PreCollisionHorizontalVel);
            w.Write(p.AttackHoldTime); w.Write(p.ComboQueued); w.Write(p.DashChainUntilTick);
            w.Write(p.AttackWaveIndex);
            w.Write(p.ThrownRecovered);
            // 지지면 높이.
            w.Write(p.SupportY);
        }
        var touchdown = world.Touchdown;
        // The presence flag lets ApplyWorld know whether a touchdown block follows when
        // world.Touchdown is null.
        w.Write(touchdown != null);
        if (touchdown != null)
        {
            WriteV3(w, touchdown.FumbiPos);
            w.Write(touchdown.CarrierId); w.Write(touchdown.ResetLockUntilTick);
            w.Write((byte)touchdown.Score.Count);
            // Scores are sent as shorts and teams as bytes, and each list is prefixed by a
            // one-byte count.
            foreach (var (id, score) in touchdown.Score) { w.Write(id); w.Write((short)score); }
            w.Write((byte)touchdown.Teams.Count);
            foreach (var (id, team) in touchdown.Teams) { w.Write(id); w.Write((byte)team); }
        }
        return ms.ToArray();
    }

    public static void ApplyWorld(SimWorld world, byte[] data, Dictionary<int, uint>? inputAcks = null)
    {
        using var ms = new MemoryStream(data);
        using var r = new BinaryReader(ms);
        // Adopts the server tick from the snapshot before any player is updated.
        world.ForceTick(r.ReadInt32());
        int n = r.ReadByte();
        // 서버 상태에 없는(끊긴) 플레이어는 정리한다. 이거 안 하면 상대가 떠나도 클라 메시가 계속 남음.
        var seen = new HashSet<int>();
        for (int i = 0; i < n; i++)
        {
            int id = r.ReadInt32();
            uint ack = r.ReadUInt32();
            // Acks are recorded even for ids the local world does not contain yet.
            if (inputAcks != null) inputAcks[id] = ack;
            seen.Add(id);
            // Unknown ids are added at the origin, and every field below, Position included, then
            // overwrites that default.
            if (!world.Players.TryGetValue(id, out var p)) p = world.AddPlayer(id, Vector3.Zero);
            p.Position = ReadV3(r); p.Velocity = ReadV3(r);
            p.FacingYaw = r.ReadSingle(); p.Hp = r.ReadSingle(); p.Sp = r.ReadSingle();
            p.State = (MovementState)r.ReadByte(); p.StateTime = r.ReadSingle();
            p.Condition = (ConditionType)r.ReadByte(); p.ConditionTime = r.ReadSingle(); p.ConditionDuration = r.ReadSingle();
            p.AttackPhase = (AttackPhase)r.ReadByte(); p.CurrentAttack = (AttackKind)r.ReadByte(); p.AttackTime = r.ReadSingle(); p.ComboIndex = r.ReadByte();
            // The Loadout array is filled in place because the field is readonly on PlayerState.
            p.ActiveSlot = r.ReadByte(); for (int li = 0; li < 3; li++) p.Loadout[li] = (WeaponType)r.ReadByte(); p.WeaponSwitchLock = r.ReadSingle();
            p.SmgAmmo = r.ReadInt16(); p.HandGunAmmo = r.ReadInt16(); p.RevolverAmmo = r.ReadInt16(); p.ShotgunAmmo = r.ReadInt16(); p.RailAmmo = r.ReadInt16();
            p.ReloadTimer = r.ReadSingle();
            p.LastShotTick = r.ReadInt32(); p.ShotIndex = r.ReadByte(); p.LastShotFrom = ReadV3(r); p.LastShotHit = ReadV3(r);
            p.RailCharge = r.ReadSingle(); p.RailCharging = r.ReadBoolean();
            p.GuardActive = r.ReadBoolean();
            p.SkillActive = r.ReadBoolean(); p.EquippedSkill = (SkillType)r.ReadByte(); p.SkillTimer = r.ReadSingle();
            p.AnchorPhase = r.ReadByte(); p.AnchorPoint = ReadV3(r);
            p.BoundUntilTick = r.ReadInt32(); p.BindTargetId = r.ReadInt32();
            p.LastSkillCastTick = r.ReadInt32(); p.ShieldBlockTick = r.ReadInt32();
            p.Deaths = r.ReadInt32(); p.LastDamageTaken = r.ReadSingle(); p.LastHitByPlayerId = r.ReadInt32();
            p.LastHitDir = ReadV3(r);
            p.SprintActive = r.ReadBoolean(); p.AirborneFromJump = r.ReadBoolean(); p.JumpStartedFromSprint = r.ReadBoolean();
            p.WallJumpLock = r.ReadBoolean();
            p.DodgeDirX = r.ReadSingle(); p.DodgeDirZ = r.ReadSingle(); p.LastDodgeStartTick = r.ReadInt32();
            p.SpawnPosition = ReadV3(r);
            p.PrevSprintHeld = r.ReadBoolean(); p.JumpBufferedAtTick = r.ReadInt32(); p.DodgeBufferedAtTick = r.ReadInt32();
            p.TouchingWall = r.ReadBoolean(); p.WallNormal = ReadV3(r); p.WallStickArrivalSpeed = r.ReadSingle();
            p.PreCollisionHorizontalVel = ReadV3(r);
            p.AttackHoldTime = r.ReadSingle(); p.ComboQueued = r.ReadBoolean(); p.DashChainUntilTick = r.ReadInt32();
            p.AttackWaveIndex = r.ReadInt32();
            p.ThrownRecovered = r.ReadBoolean();
            p.SupportY = r.ReadSingle();
        }
        // 스냅샷에 없는 플레이어 = 서버에서 나감 → 정리.
        var gone = world.Players.Keys.Where(i => !seen.Contains(i)).ToList();
        // Removal happens after all records are read and uses a key list materialized with ToList,
        // so Players is not modified while its keys are enumerated.
        foreach (var i in gone) world.RemovePlayer(i);
        // If the server sent touchdown data but the local world has no touchdown object, the block
        // is left unread. Nothing follows it in the message, so no later field is misread.
        if (r.ReadBoolean())
        {
            var touchdown = world.Touchdown;
            if (touchdown != null)
            {
                touchdown.FumbiPos = ReadV3(r);
                touchdown.CarrierId = r.ReadInt32(); touchdown.ResetLockUntilTick = r.ReadInt32();
                int scoreCount = r.ReadByte();
                // Scores are overwritten per id, but ids absent from the snapshot keep their old
                // values. Teams, below, is cleared first and rebuilt exactly.
                for (int i = 0; i < scoreCount; i++) touchdown.Score[r.ReadInt32()] = r.ReadInt16();
                int teamCount = r.ReadByte();
                touchdown.Teams.Clear();
                for (int i = 0; i < teamCount; i++) touchdown.Teams[r.ReadInt32()] = r.ReadByte();
            }
        }
    }

    // ---- 인증 (C->S 등록/로그인, S->C 결과) ----
    // req: [bool register][str user][str pass]  resp: [bool ok][str msg][4 loadout: 무기 3 + 스킬 1][i32 wins][i32 losses][i32 tds]
    public static byte[] WriteAuthRequest(bool register, string user, string pass)
    {
        // Strings use BinaryWriter's length-prefixed UTF-8 encoding, which ReadString in
        // ReadAuthRequest decodes.
        using var ms = new MemoryStream();
        using var w = new BinaryWriter(ms);
        w.Write(register); w.Write(user); w.Write(pass);
        return ms.ToArray();
    }
    public static (bool register, string user, string pass) ReadAuthRequest(byte[] data)
    {
        using var ms = new MemoryStream(data);
        using var r = new BinaryReader(ms);
        // Tuple elements are evaluated left to right, so the reads follow the written order:
        // register, user, pass.
        return (r.ReadBoolean(), r.ReadString(), r.ReadString());
    }
    public static byte[] WriteAuthResponse(bool ok, string msg, byte[]? loadout4 = null, int wins = 0, int losses = 0, int tds = 0)
    {
        using var ms = new MemoryStream();
        using var w = new BinaryWriter(ms);
        w.Write(ok); w.Write(msg);
        // The loadout, wins, losses and tds are appended only on success. A null loadout4 falls
        // back to a fixed four-byte default, and an array shorter than four bytes makes Write
        // throw ArgumentException.
        if (ok) { var l = loadout4 ?? new byte[] { 0, 4, 6, 0 }; w.Write(l, 0, 4); w.Write(wins); w.Write(losses); w.Write(tds); }
        return ms.ToArray();
    }
    public static (bool ok, string msg, byte[] loadout4, int wins, int losses, int tds) ReadAuthResponse(byte[] data)
    {
        using var ms = new MemoryStream(data);
        using var r = new BinaryReader(ms);
        bool ok = r.ReadBoolean(); string msg = r.ReadString();
        // A failed response carries only ok and msg, so the method returns an empty loadout and
        // zero stats without reading further.
        if (!ok) return (false, msg, System.Array.Empty<byte>(), 0, 0, 0);
        // ReadBytes returns fewer than four bytes if the message ends early, and the ReadInt32
        // calls after it would then throw.
        var l = r.ReadBytes(4); return (true, msg, l, r.ReadInt32(), r.ReadInt32(), r.ReadInt32());
    }

    // ---- 장착 변경 (C->S) ---- [u8 left][u8 middle][u8 right][u8 장착 특수]
    public static byte[] WriteLoadout(WeaponType left, WeaponType middle, WeaponType right, SkillType skill) => new[] { (byte)left, (byte)middle, (byte)right, (byte)skill };
    /// <summary>
    /// Decodes the four raw bytes from WriteLoadout and applies nothing unless all four are defined
    /// enum values.
    /// </summary>
    public static void ApplyLoadout(PlayerState p, byte[] data)
    {
        // Messages shorter than four bytes are ignored, and bytes past the fourth are never read.
        if (data.Length < 4) return;
        var left = (WeaponType)data[0];
        var middle = (WeaponType)data[1];
        var right = (WeaponType)data[2];
        var skill = (SkillType)data[3];
        // A single undefined byte, such as a weapon value outside WeaponType, rejects the whole
        // change and leaves the player untouched.
        if (!System.Enum.IsDefined(left) || !System.Enum.IsDefined(middle) || !System.Enum.IsDefined(right) || !System.Enum.IsDefined(skill)) return;
        // SetLoadout resets ActiveSlot to 0, clears the switch lock and guard, refills ammo and
        // cancels any attack before the new skill is stored.
        p.SetLoadout(left, middle, right);
        p.EquippedSkill = skill;
        // Deactivate runs after EquippedSkill has already been replaced, so it sees the player's
        // updated state.
        Skills.Deactivate(p);
    }
}
