/*
 * Tests that run the plug-in inside the test process against the stubbed game and networking. The
 * static constructor starts a server and loads the plug-in once, so every test shares that plug-in
 * and the game state it changes. Private members are reached by reflection, and PlayerLoop.Frame
 * advances time between calls.
 */
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx.Bootstrap;
using FishingChairsMod;
using FishNet.Connection;
using FishNet.Managing;
using FishNet.Transporting;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Xunit;

/// <summary>The plug-in loaded in this process, on a host that has started its server.</summary>
public class PluginTests
{
    static readonly Plugin plugin;
    static PluginTests()
    {
        // The server is started before the plug-in loads, so the plug-in runs as host.
        new GameObject("NetworkManager").AddComponent<NetworkManager>().ServerManager.StartConnection(0);
        Chainloader.LoadPlugins(typeof(Plugin).Assembly);
        plugin = Plugin.Instance;
    }
    static void Frames(int count) { for (int i = 0; i < count; i++) PlayerLoop.Frame(false); }

    [Fact]
    public void Receive_drops_oversized_foreign_stale_and_hasty_requests()
    {
        var stream = new MemoryStream();
        var connection = new NetworkConnection(7, false, stream) { Authenticated = true };
        Player.Create("Guest", 1002, connection, Vector3.zero);
        Frames(1);
        int replies = 0;
        void Send(int sequence, int protocol = 1, string action = "stand")
        {
            string json = Codec.ToJson(new Command { action = action, sequence = sequence, protocol = protocol, serial = 1 });
            typeof(Plugin).GetMethod("Receive", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(plugin, [connection, new RequestMessage { json = json }, Channel.Reliable]);
        }
        // Counts replies by reading the connection's stream as records, each an Int32 length
        // followed by that many bytes.
        int Replies() { int n = 0; var r = new BinaryReader(new MemoryStream(stream.ToArray())); while (r.BaseStream.Position < r.BaseStream.Length) { r.ReadBytes(r.ReadInt32()); n++; } return n; }
        // Sequence 1 is answered. An immediate 2 is ignored, but the same 2 after seven frames is
        // answered. After seven more frames, the repeated 2, the 0, protocol 2 and the
        // 2100-character action are all dropped. Then 3 is answered at once, so dropped requests
        // don't delay the next one.
        Send(1); Assert.Equal(++replies, Replies());
        Send(2); Assert.Equal(replies, Replies());
        Frames(7); Send(2); Assert.Equal(++replies, Replies());
        Frames(7); Send(2); Send(0); Send(3, protocol: 2); Send(3, action: new string('x', 2100)); Assert.Equal(replies, Replies());
        Send(3); Assert.Equal(++replies, Replies());
    }

    [Fact]
    public void Hover_of_a_money_vendor_reaches_the_plugin()
    {
        var vendor = new GameObject("Vendor").AddComponent<NPC>(); vendor.AddQuest(new NPCQuest { Type = QuestType.FishSale });
        var interactable = vendor.gameObject.AddComponent<Interactable>();
        Player.LocalPlayer = Player.Create("Host", 1001, null, new Vector3(0, 0, 2));
        // The vendor counts only while its Interactable is hovered.
        Assert.Null(plugin.FocusedMoneyVendor(Player.LocalPlayer, 5f));
        interactable.SetHovered(true);
        Assert.Same(vendor, plugin.FocusedMoneyVendor(Player.LocalPlayer, 5f));
        interactable.SetHovered(false);
        Assert.Null(plugin.FocusedMoneyVendor(Player.LocalPlayer, 5f));
    }

    [Fact]
    public void Register_fails_with_its_status_when_a_chair_id_is_taken()
    {
        var prefabs = new GameObject("Prefabs"); prefabs.SetActive(false);
        GameInfo.Load([Item.CreatePrefab<Item>("Fish", 1, 40, prefabs.transform), Item.CreatePrefab<Item>("Taken", 253, 40, prefabs.transform)]);
        // Item ID 253 is already loaded, so Register throws. One frame later the plug-in's status
        // reports the failure.
        Assert.Equal("Fishing Chairs item ID 253 is occupied.", Assert.ThrowsAny<System.Exception>(ChairItem.Register).Message);
        Frames(1);
        Assert.Equal("Fishing Chair registration failed; see the BepInEx log.", plugin.Status);
        Assert.False(ChairItem.Ready);
    }

    [Fact]
    public void Models_refuse_broken_data_and_fall_back_to_the_primitive_chair()
    {
        using var stream = typeof(Plugin).Assembly.GetManifestResourceStream("FishingChairsMod.stool.glb");
        // The first 12 bytes are the GLB header. Each chunk then gives its length, its type and
        // its data: JSON first, binary second.
        var glb = new BinaryReader(stream); glb.ReadBytes(12);
        int jsonLength = glb.ReadInt32(); glb.ReadUInt32(); JObject gltf = JObject.Parse(Encoding.UTF8.GetString(glb.ReadBytes(jsonLength)));
        int binLength = glb.ReadInt32(); glb.ReadUInt32(); byte[] bin = glb.ReadBytes(binLength);
        var build = typeof(Plugin).Assembly.GetType("FishingChairsMod.GlbModel").GetMethod("Build", BindingFlags.Static | BindingFlags.NonPublic);
        void Build(JObject model, byte[] data) => build.Invoke(null, [model, data, 1]);

        // Writing 200 at bufferView 3's offset is expected to make the stub Mesh.triangles throw
        // ArgumentException. Reflection wraps it in TargetInvocationException.
        byte[] badIndex = (byte[])bin.Clone(); int indices = (int)gltf["bufferViews"][3]["byteOffset"]; badIndex[indices] = 200;
        Assert.IsType<System.ArgumentException>(Assert.Throws<TargetInvocationException>(() => Build(gltf, badIndex)).InnerException);
        // Pointing the image at bufferView 0 feeds Build bytes that are not a PNG.
        var notPng = (JObject)gltf.DeepClone(); notPng["images"][0]["bufferView"] = 0;
        Assert.IsType<InvalidDataException>(Assert.Throws<TargetInvocationException>(() => Build(notPng, bin)).InnerException);

        // Kind 3 is expected to build the primitive chair, with a MainPost and the Cube mesh.
        var visual = new GameObject("Chair").AddComponent<ChairVisual>(); visual.Kind = 3; visual.Build();
        Assert.NotNull(visual.transform.Find("FishingChairModel").Find("MainPost"));
        Assert.Equal("Cube", visual.InventoryMesh.name);
    }
}
