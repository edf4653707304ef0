/*
 * Round-trips NetProtocol messages: input commands alone and in batches, and world snapshots with
 * player fields, the touchdown block and input acks. It also covers player removal and addition on
 * apply, auth requests and responses, and loadout messages, including the ones ApplyLoadout
 * ignores.
 */
using System.Numerics;
using static GameSim.Tests.Sim;

namespace GameSim.Tests;

public class NetProtocolTests
{
    [Fact]
    public void Inputs_SingleAndBatched_CarryEveryField()
    {
        // Each command differs in tick, pressed bits (1u << i gives 2, 4 and 8), movement, aim and
        // dodge direction, so a swapped or dropped field fails the comparison.
        var commands = Enumerable.Range(1, 3).Select(i => new InputCommand
        {
            Tick = (uint)(100 + i), Held = Buttons.Sprint | Buttons.Attack, Pressed = (Buttons)(1u << i),
            MoveX = 0.1f * i, MoveZ = -0.2f, AimX = 0.3f, AimY = 0.4f * i, AimZ = -0.5f, DodgeDirX = i, DodgeDirZ = -i,
        }).ToList();

        Assert.Equal(commands[0], NetProtocol.ReadInput(NetProtocol.WriteInput(commands[0])));
        Assert.Equal(commands, NetProtocol.ReadInputBatch(NetProtocol.WriteInputBatch(commands)));
    }

    [Fact]
    public void WorldSnapshot_GivesBackThePlayerFields_ToTheLastOne()
    {
        var server = World(new Vector3(1f, 2f, 3f));
        var p = server.Players[1];
        p.Velocity = new Vector3(4f, 5f, 6f);
        p.Hp = 42f;
        p.Condition = ConditionType.Knockdown;
        // These fields are set away from their defaults, so the client can only match them if the
        // snapshot carries them.
        p.Loadout[2] = WeaponType.RailGun;
        p.PreCollisionHorizontalVel = new Vector3(7f, 0f, 8f);
        p.AttackWaveIndex = 2;
        p.ThrownRecovered = true;
        p.SupportY = 1.5f;
        var client = new SimWorld();

        NetProtocol.ApplyWorld(client, NetProtocol.WriteWorld(server));

        var c = client.Players[1];
        Assert.Equal((p.Position, p.Velocity, p.Hp, p.Condition, p.Loadout[2]), (c.Position, c.Velocity, c.Hp, c.Condition, c.Loadout[2]));
        Assert.Equal((p.PreCollisionHorizontalVel, p.AttackWaveIndex, p.ThrownRecovered, p.SupportY),
                     (c.PreCollisionHorizontalVel, c.AttackWaveIndex, c.ThrownRecovered, c.SupportY));
    }

    [Fact]
    public void WorldSnapshot_CarriesTheTouchdownBlock_AndInputAcks()
    {
        var server = World(Vector3.Zero, new Vector3(5f, 0f, 0f));
        server.StartTouchdown(TouchdownTests.Home, TouchdownTests.Goals);
        // After one server tick the asserted carrier is player 1; score and team are then changed
        // by hand, so they must come through the snapshot.
        server.Run(1);
        var td = server.Touchdown!;
        td.Score[2] = 3;
        td.Teams[2] = 1;
        var client = World(Vector3.Zero, Vector3.Zero);
        // The client's touchdown starts from a different home, so a matching FumbiPos shows the
        // snapshot overwrote it.
        client.StartTouchdown(Vector3.Zero, TouchdownTests.Goals);
        var acks = new Dictionary<int, uint>();

        // The acks passed to WriteWorld come back through the dictionary given to ApplyWorld.
        NetProtocol.ApplyWorld(client, NetProtocol.WriteWorld(server, new Dictionary<int, uint> { [1] = 41, [2] = 42 }), acks);

        var ctd = client.Touchdown!;
        Assert.Equal((td.FumbiPos, 1, 3), (ctd.FumbiPos, ctd.CarrierId, ctd.Score[2]));
        Assert.Equal(td.Teams, ctd.Teams);
        Assert.Equal(new Dictionary<int, uint> { [1] = 41, [2] = 42 }, acks);
    }

    [Fact]
    public void ApplyWorld_RemovesPlayersTheSnapshotLacks_AndAddsNewOnes()
    {
        var server = World(Vector3.Zero);
        server.AddPlayer(7, new Vector3(1f, 0f, 1f));
        // The client holds players 1 and 2 while the server holds 1 and 7, so applying drops 2 and
        // adds 7 at its server position.
        var client = World(Vector3.Zero, Vector3.Zero);

        NetProtocol.ApplyWorld(client, NetProtocol.WriteWorld(server));

        Assert.Equal(new[] { 1, 7 }, client.Players.Keys.Order());
        Assert.Equal(new Vector3(1f, 0f, 1f), client.Players[7].Position);
    }

    [Fact]
    public void Auth_RequestAndSuccessResponse_RoundTrip()
    {
        Assert.Equal((true, "ana", "pw"), NetProtocol.ReadAuthRequest(NetProtocol.WriteAuthRequest(true, "ana", "pw")));

        var (ok, msg, loadout, wins, losses, tds) = NetProtocol.ReadAuthResponse(
            NetProtocol.WriteAuthResponse(true, "hi", new byte[] { 1, 5, 8, 3 }, 4, 5, 6));
        Assert.Equal((true, "hi", 4, 5, 6), (ok, msg, wins, losses, tds));
        Assert.Equal(new byte[] { 1, 5, 8, 3 }, loadout);
        // Leaving out the loadout and stats yields the loadout bytes 0, 4, 6, 0.
        Assert.Equal(new byte[] { 0, 4, 6, 0 }, NetProtocol.ReadAuthResponse(NetProtocol.WriteAuthResponse(true, "hi")).loadout4);
    }

    [Fact]
    public void Auth_FailureResponse_EndsAfterItsMessage()
    {
        var data = NetProtocol.WriteAuthResponse(false, "no", new byte[] { 1, 2, 3, 4 }, 9, 9, 9);

        // A failure response with a two-character message is four bytes in all, so the loadout and
        // stats are not written even when supplied.
        Assert.Equal(1 + 1 + 2, data.Length);
        var (ok, msg, loadout, wins, losses, tds) = NetProtocol.ReadAuthResponse(data);
        Assert.Equal((false, "no", 0, 0, 0, 0), (ok, msg, loadout.Length, wins, losses, tds));
    }

    [Fact]
    public void Loadout_AppliesWeaponsSkillSlotAndAmmo()
    {
        var p = World(Vector3.Zero).Players[1];
        p.ActiveSlot = 2;
        p.RailAmmo = 0;

        NetProtocol.ApplyLoadout(p, NetProtocol.WriteLoadout(WeaponType.StormBat, WeaponType.RailGun, WeaponType.HandGun, SkillType.Bind));

        Assert.Equal(new[] { WeaponType.StormBat, WeaponType.RailGun, WeaponType.HandGun }, p.Loadout);
        // Applying a loadout also resets the active slot to 0 and refills the rail gun.
        Assert.Equal((SkillType.Bind, 0, RailSpec.MagSize), (p.EquippedSkill, p.ActiveSlot, p.RailAmmo));
    }

    [Theory]
    [InlineData(new byte[] { 1, 2, 3 })]
    [InlineData(new byte[] { 1, 2, 9, 0 })]
    [InlineData(new byte[] { 1, 2, 3, 8 })]
    public void Loadout_ShortOrUnknownBytes_AreIgnored(byte[] message)
    {
        var p = World(Vector3.Zero).Players[1];

        NetProtocol.ApplyLoadout(p, message);

        // The player keeps the default loadout and the Shield skill, so a bad message changes
        // nothing.
        Assert.Equal(new[] { WeaponType.PlasmaSword, WeaponType.Smg, WeaponType.Revolver }, p.Loadout);
        Assert.Equal(SkillType.Shield, p.EquippedSkill);
    }
}
