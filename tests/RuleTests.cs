/*
 * Unit tests of pure helpers: the numeric limits in Rules, JSON round-trips through Codec, and the
 * pose and seat a ChairData computes from its position, yaw, kind and surface normal.
 */
using System;
using FishingChairsMod;
using UnityEngine;
using Xunit;

public class RuleTests
{
    [Fact]
    public void Rules_bound_slope_vendor_reach_and_pick_up()
    {
        // The surface limit falls between 0.64 and 0.65, and NaN fails.
        Assert.True(Rules.SurfaceAllowed(.65f));
        Assert.False(Rules.SurfaceAllowed(.64f));
        Assert.False(Rules.SurfaceAllowed(float.NaN));
        // Use needs the first argument at most about 5.35 and the second at least about 0.72.
        Assert.True(Rules.CanUseVendor(5.35f, .72f));
        Assert.False(Rules.CanUseVendor(5.36f, .9f));
        Assert.False(Rules.CanUseVendor(2f, .71f));
        Assert.False(Rules.CanUseVendor(float.NegativeInfinity, 1f));
        Assert.True(Rules.CanPickUp(false, true));
        Assert.False(Rules.CanPickUp(false, false));
    }

    [Fact]
    public void Codec_writes_fields_only_and_reads_them_back()
    {
        var save = new SaveData { nextSerial = 4, worlds = { new WorldData { name = "Island", chairs = { new ChairData { serial = 3, kind = 2, position = new Vector3(1, 2, 3), yaw = 90 } } } } };
        string json = Codec.ToJson(save);
        // Rotation, SeatPosition and Vector3.magnitude are computed, not stored fields, so none
        // appear in the JSON.
        Assert.DoesNotContain("Rotation", json);
        Assert.DoesNotContain("SeatPosition", json);
        Assert.DoesNotContain("magnitude", json);
        ChairData chair = Codec.FromJson<SaveData>(json).worlds[0].chairs[0];
        Assert.Equal((3, 2, 3f, 90f), (chair.serial, chair.kind, chair.position.z, chair.yaw));
    }

    [Fact]
    public void Chair_pose_turns_by_yaw_then_tilts_onto_the_surface_and_seats_by_kind()
    {
        static void Near(Vector3 expected, Vector3 actual) => Assert.True(Vector3.Distance(expected, actual) < 1e-4f, $"{expected} != {actual}");
        var chair = new ChairData { position = new Vector3(1, 0, 1), yaw = 90 };
        Near(Vector3.right, chair.Rotation * Vector3.forward);
        Near(new Vector3(1, .5f, 1), chair.SeatPosition);
        chair.kind = 1; Near(new Vector3(1, .4f, 1), chair.SeatPosition);
        // Kind 2 sits at height 1.45 and 0.02 along the chair's forward, which yaw 90 turns into
        // +x.
        chair.kind = 2; Near(new Vector3(1.02f, 1.45f, 1), chair.SeatPosition);
        // A near-zero normal leaves the chair upright. A real normal tilts its up vector onto that
        // normal.
        chair.surfaceNormal = new Vector3(.05f, 0, 0); Near(Vector3.up, chair.Rotation * Vector3.up);
        chair.surfaceNormal = new Vector3(0, 1, 1).normalized; chair.yaw = 0; Near(new Vector3(0, 1, 1).normalized, chair.Rotation * Vector3.up);
    }
}
