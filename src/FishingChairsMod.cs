/*
 * Adds three kinds of placeable fishing chair to a FishNet-networked Unity game as new items,
 * along with their placement rules, chair records and JSON message formats. ChairItem.Register
 * clones a base item prefab three times, rewrites its private fields through reflection, attaches
 * a ChairVisual model and enters each clone in the game's item tables and a FishNet prefab
 * collection. A chair item's serial links it to a ChairData record that the plugin looks up, and
 * ChairVisual pins each deployed, unheld chair to that record every frame. Requests, snapshots and
 * replies travel as JSON strings inside three broadcast types, encoded by Codec, and Harmony
 * patches hand interaction, hover and sales to the plugin.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using UnityEngine.SceneManagement;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using FishNet;
using FishNet.Managing;
using FishNet.Managing.Object;
using FishNet.Object;
using FishNet.Broadcast;
using FishNet.Connection;

namespace FishingChairsMod {
    /// <summary>
    /// Distance, slope and look checks first reject NaN and infinite inputs through Finite, then
    /// compare against the fixed limits.
    /// </summary>
    public static class Rules {
        public const float UseRange = 4f, VendorRange = 5f, VendorLookDot = .72f, DeployRange = 8f, HoldSeconds = .8f;
        public static bool Finite(float value) { return !float.IsNaN(value) && !float.IsInfinity(value); }
        /// <summary>
        /// For a unit-length normal, the .65 floor accepts slopes up to about 49 degrees from
        /// level.
        /// </summary>
        public static bool SurfaceAllowed(float normalY) { return Finite(normalY) && normalY >= .65f; }
        public static bool CanPickUp(bool freeSlot, bool emptyHands) { return freeSlot || emptyHands; }
        /// <summary>
        /// The distance limit allows .35 of slack, so a player 5.3 away still passes and one 5.4
        /// away fails; lookDot must also be at least .72.
        /// </summary>
        public static bool CanUseVendor(float distance, float lookDot) { return Finite(distance) && Finite(lookDot) && distance <= VendorRange + .35f && lookDot >= VendorLookDot; }
        public static readonly byte[] ItemIds = { 252, 253, 254 }; // stool, lawn, perch
        /// <summary>
        /// Indexed by chair kind, like ItemIds and Prices, so kind k uses entry k of all three
        /// arrays.
        /// </summary>
        public static readonly ushort[] PrefabCollections = { 42437, 42438, 42439 };
        /// <summary>
        /// Register also sets each item's worth to half its price, so a 250 stool is worth 125.
        /// </summary>
        public static readonly int[] Prices = { 250, 500, 750 };
    }

    /// <summary>
    /// One chair's saved and synced state, found by its serial; kind is 0, 1 or 2 in the same order
    /// as Rules.ItemIds.
    /// </summary>
    [Serializable] public sealed class ChairData {
        public int serial, kind; public ulong owner, occupant; public string ownerName; public bool deployed, available = true;
        public Vector3 position, surfaceNormal = Vector3.up; public float yaw;
        /// <summary>
        /// Tilts local up onto the surface normal, then turns by yaw about that tilted axis. A
        /// normal with squared length of .01 or less falls back to straight up.
        /// </summary>
        public Quaternion Rotation => Quaternion.FromToRotation(Vector3.up, surfaceNormal.sqrMagnitude > .01f ? surfaceNormal : Vector3.up) * Quaternion.Euler(0, yaw, 0);
        /// <summary>
        /// Seat offset by kind, rotated with the chair: a perch on flat ground at (10,0,5) with yaw
        /// 0 seats at (10,1.45,5.02), a lawn chair .4 up and a stool .5 up.
        /// </summary>
        public Vector3 SeatPosition => position + Rotation * (kind == 2 ? new Vector3(0, 1.45f, .02f) : kind == 1 ? new Vector3(0, .4f, 0) : new Vector3(0, .5f, 0));
    }
    /// <summary>
    /// Chairs are grouped per world by name; SaveData.nextSerial is the counter kept next to them.
    /// </summary>
    [Serializable] public sealed class WorldData { public string name; public List<ChairData> chairs = new(); }
    [Serializable] public sealed class SaveData { public int version = 1, nextSerial = 1; public List<WorldData> worlds = new(); }
    /// <summary>
    /// A request sent as JSON; protocol defaults to 1 like Snapshot's, and Reply carries a sequence
    /// and serial of the same kind.
    /// </summary>
    [Serializable] public sealed class Command { public int sequence, serial, kind, protocol = 1; public string action; public Vector3 position, normal; }
    [Serializable] public sealed class Snapshot { public string world; public int protocol = 1; public List<ChairData> chairs = new(); }
    [Serializable] public sealed class Reply { public int sequence, serial; public string message; }
    /// <summary>
    /// Each broadcast carries a single JSON string: a Command, a Snapshot or a Reply.
    /// </summary>
    public struct RequestMessage : IBroadcast { public string json; }
    public struct StateMessage : IBroadcast { public string json; }
    public struct ReplyMessage : IBroadcast { public string json; }
    /// <summary>
    /// The team's money. Charge refuses, changing nothing, when the money is short.
    /// </summary>
    public static class Wallet {
        /// <summary>
        /// A missing MoneyManager counts as short money, so nothing is charged and false is
        /// returned.
        /// </summary>
        public static bool Charge(Player player, int amount) { var money = MoneyManager.Instance; if (money == null || money.Money < amount) return false; money.RemoveMoney(amount, player); return true; }
        /// <summary>
        /// With no MoneyManager the credit does nothing and reports nothing.
        /// </summary>
        public static void Credit(Player player, int amount) { if (MoneyManager.Instance != null) MoneyManager.Instance.AddMoney(amount, player); }
    }
    public static class Codec {
        /// <summary>
        /// Only public instance fields are read and written, so derived properties such as Rotation
        /// and SeatPosition never reach the JSON, and Vector3 is written as its x, y and z fields.
        /// Replace makes a list from the JSON replace the field's default empty list instead of
        /// adding to it; no type names are honoured, and nesting beyond 24 levels is refused.
        /// </summary>
        static readonly JsonSerializerSettings Settings = new() { ContractResolver = new Fields(), TypeNameHandling = TypeNameHandling.None, ObjectCreationHandling = ObjectCreationHandling.Replace, MaxDepth = 24 };
        /// <summary>
        /// Fields marked NonSerialized are skipped.
        /// </summary>
        sealed class Fields : DefaultContractResolver { protected override IList<JsonProperty> CreateProperties(Type type, MemberSerialization mode) => type.GetFields(BindingFlags.Instance | BindingFlags.Public).Where(f => !f.IsNotSerialized).Select(f => CreateProperty(f, MemberSerialization.Fields)).ToList(); }
        public static string ToJson(object value, bool pretty = false) => JsonConvert.SerializeObject(value, pretty ? Formatting.Indented : Formatting.None, Settings);
        public static T FromJson<T>(string json) => JsonConvert.DeserializeObject<T>(json, Settings);
    }
    public static class ChairItem {
        /// <summary>
        /// Indexed by chair kind; Ready turns true only once all three entries are filled.
        /// </summary>
        public static readonly Item[] Prefabs = new Item[3];
        /// <summary>
        /// Kept inactive, so the prefab clones parented under it stay inactive in the scene.
        /// </summary>
        static GameObject storage;
        public static bool Ready => Prefabs.All(p => p != null);
        /// <summary>
        /// Returns the item's position in Rules.ItemIds, or -1 for a null item or any other ID.
        /// </summary>
        public static int Kind(Item item) => item == null ? -1 : Array.IndexOf(Rules.ItemIds, item.ID);
        /// <summary>
        /// An item also needs a ChairVisual to count, so another item reusing one of these IDs is
        /// not taken for a chair.
        /// </summary>
        public static bool Is(Item item) => Kind(item) >= 0 && item.GetComponent<ChairVisual>() != null;
        /// <summary>
        /// The serial is stored in the item's BettingMultiplier and rounded back, so 7.0 gives 7; a
        /// non-chair gives 0.
        /// </summary>
        public static int Serial(Item item) => Is(item) ? Mathf.RoundToInt(item.BettingMultiplier) : 0;
        public static string Name(int kind) => kind == 0 ? "Fishing Stool" : kind == 1 ? "Lawn Chair" : "Perch Chair";
        /// <summary>
        /// Returns without effect until the network manager exists and the game's spawnable table
        /// is filled, and again once all three prefabs are registered, so it can be called
        /// repeatedly. All ID and collection conflicts are checked before anything is added.
        /// </summary>
        public static void Register() {
            if (Ready || InstanceFinder.NetworkManager == null) return;
            var spawnables = (Dictionary<byte, Item>)AccessTools.Field(typeof(GameInfo), "_idToSpawnable").GetValue(null);
            if (spawnables.Count == 0) return;
            // The base is the lowest-ID spawnable whose type is exactly Item and that carries a
            // NetworkObject.
            var basePrefab = spawnables.Values.Where(i => i != null && i.GetType() == typeof(Item) && i.GetComponent<NetworkObject>() != null).OrderBy(i => i.ID).FirstOrDefault();
            if (basePrefab == null) throw new Exception("No compatible base item prefab found.");
            var allItems = (Dictionary<byte, Item>)AccessTools.Field(typeof(GameInfo), "_allItems").GetValue(null);
            foreach (byte id in Rules.ItemIds) if (spawnables.ContainsKey(id) || allItems.ContainsKey(id)) throw new Exception("Fishing Chairs item ID " + id + " is occupied.");
            for (int i = 0; i < 3; i++) if (InstanceFinder.NetworkManager.GetPrefabObjects<SinglePrefabObjects>(Rules.PrefabCollections[i], true).GetObjectCount() != 0) throw new Exception("Fishing Chairs prefab collection " + Rules.PrefabCollections[i] + " is occupied.");
            // DontDestroyOnLoad keeps the prefabs alive across scene loads.
            storage = new GameObject("Fishing Chairs prefabs"); storage.SetActive(false); UnityEngine.Object.DontDestroyOnLoad(storage);
            for (int k=0;k<3;k++) {
                Item item = UnityEngine.Object.Instantiate(basePrefab, storage.transform); item.name = Name(k);
                AccessTools.Field(typeof(Item), "_id").SetValue(item, Rules.ItemIds[k]);
                AccessTools.Field(typeof(Item), "_cost").SetValue(item, Rules.Prices[k]);
                AccessTools.Field(typeof(Item), "_worth").SetValue(item, Rules.Prices[k] / 2);
                AccessTools.Field(typeof(Item), "_ignoredBySeagulls").SetValue(item, true);
                AccessTools.Field(typeof(Item), "_ignoredByMoneyNPC").SetValue(item, false);
                AccessTools.Field(typeof(Item), "_ignoredByCloseDots").SetValue(item, false);
                AccessTools.Field(typeof(Item), "_heldPos").SetValue(item, new Vector3(.2f,-.48f,.78f));
                AccessTools.Field(typeof(Item), "_heldRot").SetValue(item, new Vector3(8,12,0));
                // The base item's own look and solid colliders are switched off; trigger colliders
                // stay enabled.
                foreach (var renderer in item.GetComponentsInChildren<Renderer>(true)) renderer.enabled = false;
                foreach (var old in item.GetComponentsInChildren<Collider>(true)) if (!old.isTrigger) old.enabled = false;
                var cols=new List<Collider>();
                // The perch stands on one post collider; the stool and lawn chair get four leg
                // boxes at ±.38/±.35 and ±.53/±.43 respectively.
                if (k==2) {
                    GameObject post=new GameObject("PerchPostCollider"); post.transform.SetParent(item.transform,false);
                    var c=post.AddComponent<BoxCollider>(); c.center=new Vector3(0,.53f,0); c.size=new Vector3(.26f,1.06f,.26f); cols.Add(c);
                } else {
                    for(int x=-1;x<=1;x+=2)for(int z=-1;z<=1;z+=2){GameObject leg=new GameObject("ChairLegCollider");leg.transform.SetParent(item.transform,false);var c=leg.AddComponent<BoxCollider>();c.center=new Vector3(x*(k==0?.38f:.53f),.25f,z*(k==0?.35f:.43f));c.size=new Vector3(.12f,.5f,.12f);cols.Add(c);} 
                }
                // These new boxes become the item's world colliders in place of the disabled ones.
                AccessTools.Field(typeof(Item), "_worldColliders").SetValue(item, cols.ToArray());
                var pick = (Collider)AccessTools.Field(typeof(Item), "_pickUpCollider").GetValue(item);
                // The pick-up collider is made a trigger, and a sphere one is enlarged, taller for
                // the perch.
                if(pick != null) pick.isTrigger=true;
                if (pick is SphereCollider sphere) { sphere.radius = k == 2 ? 1.45f : .85f; sphere.center = new Vector3(0, k == 2 ? 1.35f : .45f, 0); }
                AccessTools.Field(typeof(Item), "_outOfHandHolder").SetValue(item, null);
                AccessTools.Field(typeof(Item), "_inHandHolder").SetValue(item, null);
                // Build runs here so visual.InventoryMesh exists before it is assigned on the next
                // line.
                var visual=item.gameObject.AddComponent<ChairVisual>(); visual.Kind=k; visual.Build();
                AccessTools.Field(typeof(Item), "_mesh").SetValue(item, visual.InventoryMesh);
                AccessTools.Field(typeof(Item), "_inventoryMeshScale").SetValue(item, k==2 ? .34f : .58f);
                AccessTools.Field(typeof(Item), "_inventoryMeshPos").SetValue(item, new Vector3(0,-.12f,0));
                AccessTools.Field(typeof(Item), "_inventoryMeshRot").SetValue(item, new Vector3(20,35,0));
                // Only enabled renderers are listed; the base renderers were disabled above, so
                // only the chair model's own are included.
                AccessTools.Field(typeof(Item), "_renderers").SetValue(item, visual.GetComponentsInChildren<Renderer>(true).Where(r=>r.enabled).ToList());
                // The clone becomes spawnable and is added to its kind's prefab collection, so
                // FishNet peers can spawn it.
                var network=item.GetComponent<NetworkObject>(); network.SetIsSpawnable(true);
                InstanceFinder.NetworkManager.GetPrefabObjects<SinglePrefabObjects>(Rules.PrefabCollections[k], true).AddObject(network, false, true);
                // The registry Add calls would throw on duplicates, which the ID checks at the top
                // rule out.
                spawnables.Add(Rules.ItemIds[k], item); allItems.Add(Rules.ItemIds[k], item);
                ((Dictionary<string, Item>)AccessTools.Field(typeof(GameInfo), "_nameToSpawnable").GetValue(null)).Add("fishingchairsmod" + k, item);
                // Prefabs is filled one kind at a time, and Ready turns true only once the third
                // entry is set.
                Prefabs[k] = item;
            }
            Plugin.Log("Registered three Fishing Chairs items and network prefabs.");
        }
    }
    /// <summary>
    /// Builds the chair model under a FishingChairModel child, trying the imported GLB model first
    /// and falling back to cube primitives.
    /// </summary>
    public sealed class ChairVisual : MonoBehaviour {
        public int Kind; public Mesh InventoryMesh; Transform root;
        /// <summary>
        /// Shared by every chair and created on the first Build.
        /// </summary>
        static Material frame,dark,green,greenLight,wood,blue,cream,orange;
        /// <summary>
        /// Uses the URP Lit shader if found, otherwise Standard; metallic is set only when the
        /// shader has that property.
        /// </summary>
        static Material Mat(Color c,float metallic=0){var m=new Material(Shader.Find("Universal Render Pipeline/Lit")??Shader.Find("Standard")){color=c}; if(m.HasProperty("_Metallic"))m.SetFloat("_Metallic",metallic); return m;}
        /// <summary>
        /// The cube's own collider is destroyed at once, so visual parts never collide; collision
        /// comes from the boxes added in Register.
        /// </summary>
        static Transform Part(Transform p,string name,Vector3 pos,Vector3 size,Material material,Quaternion rot){var g=GameObject.CreatePrimitive(PrimitiveType.Cube);g.name=name;g.transform.SetParent(p,false);g.transform.localPosition=pos;g.transform.localRotation=rot;g.transform.localScale=size;DestroyImmediate(g.GetComponent<Collider>());g.GetComponent<Renderer>().sharedMaterial=material;return g.transform;}
        /// <summary>
        /// Stretches a cube between a and b: centred at the midpoint, with height equal to the
        /// length and turned from up toward b-a, so a=(0,0,0) and b=(0,1,0) give a unit-tall beam
        /// centred at (0,.5,0).
        /// </summary>
        static void Beam(Transform p,string name,Vector3 a,Vector3 b,float width,Material mat){var d=b-a;Part(p,name,(a+b)*.5f,new Vector3(width,d.magnitude,width),mat,Quaternion.FromToRotation(Vector3.up,d));}
        /// <summary>
        /// An existing model child stops a second build, so repeated calls add no duplicate parts.
        /// </summary>
        public void Build(){ if(transform.Find("FishingChairModel")!=null) return;
            if(frame==null){frame=Mat(new Color(.55f,.57f,.59f),.68f);dark=Mat(new Color(.12f,.12f,.15f));green=Mat(new Color(.16f,.26f,.16f));greenLight=Mat(new Color(.42f,.45f,.23f));wood=Mat(new Color(.53f,.28f,.12f));blue=Mat(new Color(.06f,.29f,.59f));cream=Mat(new Color(.86f,.8f,.63f));orange=Mat(new Color(.88f,.26f,.09f));}
            root=new GameObject("FishingChairModel").transform;root.SetParent(transform,false);
            try { InventoryMesh=GlbModel.Create(root,Kind).GetComponent<MeshFilter>().sharedMesh; }
            catch(Exception ex) {
                Plugin.Log("Could not load imported chair model " + Kind + ": " + ex);
                if(Kind==0)Stool(); else if(Kind==1)Lawn(); else Perch();
                // The fallback hides a tiny cube so its mesh can still serve as the inventory
                // mesh.
                InventoryMesh=Part(root,"InventoryAnchor",new Vector3(0,-.04f,0),new Vector3(.05f,.05f,.05f),dark,Quaternion.identity).GetComponent<MeshFilter>().sharedMesh;
                root.Find("InventoryAnchor").GetComponent<Renderer>().enabled=false;
            }
        }
        void Stool(){ for(int s=-1;s<=1;s+=2){Beam(root,"CrossLegA",new Vector3(s*.55f,.06f,-.38f),new Vector3(s*.55f,.54f,.38f),.065f,frame);Beam(root,"CrossLegB",new Vector3(s*.55f,.06f,.38f),new Vector3(s*.55f,.54f,-.38f),.065f,frame);Part(root,"Pivot",new Vector3(s*.55f,.31f,0),new Vector3(.11f,.11f,.11f),dark,Quaternion.identity);}Part(root,"CanvasLeft",new Vector3(-.39f,.53f,0),new Vector3(.4f,.055f,.82f),green,Quaternion.identity);Part(root,"CanvasCenter",new Vector3(0,.5f,0),new Vector3(.38f,.055f,.82f),greenLight,Quaternion.identity);Part(root,"CanvasRight",new Vector3(.39f,.53f,0),new Vector3(.4f,.055f,.82f),green,Quaternion.identity);for(int s=-1;s<=1;s+=2)Beam(root,"SeatRail",new Vector3(s*.61f,.54f,-.42f),new Vector3(s*.61f,.54f,.42f),.075f,dark);}
        void Lawn(){ for(int s=-1;s<=1;s+=2){float x=s*.61f;Beam(root,"FrontLeg",new Vector3(x,.05f,.43f),new Vector3(x,.55f,.33f),.07f,frame);Beam(root,"BackLeg",new Vector3(x,.05f,-.48f),new Vector3(x,.95f,-.39f),.07f,frame);Beam(root,"BackFrame",new Vector3(x,.45f,-.33f),new Vector3(x,1.06f,-.42f),.07f,frame);Part(root,"WoodArm",new Vector3(x,.7f,.06f),new Vector3(.17f,.09f,.72f),wood,Quaternion.identity);}
            // Seven stripes, .17 wide and centred on x=0: the middle one orange, the others
            // alternating cream and blue.
            for(int i=0;i<7;i++){var color=i==3?orange:(i%2==1?cream:blue);float xx=(i-3)*.17f;Part(root,"StripedSeat",new Vector3(xx,.43f,.02f),new Vector3(.17f,.045f,.86f),color,Quaternion.identity);Part(root,"StripedBack",new Vector3(xx,.77f,-.39f),new Vector3(.17f,.57f,.045f),color,Quaternion.Euler(9,0,0));}}
        /// <summary>
        /// Four braces run from the post at 90-degree steps out to the platform's underside.
        /// </summary>
        void Perch(){ Part(root,"MainPost",new Vector3(0,.72f,0),new Vector3(.25f,1.44f,.25f),wood,Quaternion.identity);for(int i=0;i<4;i++){float a=i*90*Mathf.Deg2Rad;Beam(root,"PlatformBrace",new Vector3(0,.86f,0),new Vector3(Mathf.Cos(a)*.51f,1.38f,Mathf.Sin(a)*.46f),.10f,wood);}
            Part(root,"Platform",new Vector3(0,1.43f,0),new Vector3(1.38f,.12f,1.12f),wood,Quaternion.identity);Part(root,"Seat",new Vector3(0,1.6f,.04f),new Vector3(.92f,.10f,.76f),green,Quaternion.identity);Part(root,"Back",new Vector3(0,1.97f,-.37f),new Vector3(.96f,.72f,.10f),green,Quaternion.Euler(-5,0,0));for(int s=-1;s<=1;s+=2){Part(root,"Arm",new Vector3(s*.58f,1.83f,.04f),new Vector3(.17f,.09f,.79f),wood,Quaternion.identity);Beam(root,"ArmPost",new Vector3(s*.58f,1.48f,.27f),new Vector3(s*.58f,1.82f,.27f),.09f,wood);}for(int i=0;i<3;i++)Part(root,"PostBand",new Vector3(0,.35f+i*.39f,0),new Vector3(.40f,.08f,.35f),wood,Quaternion.identity);}
        /// <summary>
        /// Each frame, a deployed chair that nobody holds is put back at its recorded position and
        /// rotation, overriding any other movement.
        /// </summary>
        void LateUpdate(){Item item=GetComponent<Item>();ChairData data=Plugin.Instance==null?null:Plugin.Instance.Find(ChairItem.Serial(item));if(data!=null&&data.deployed&&item!=null&&item.SyncedHolder==null)transform.SetPositionAndRotation(data.position,data.Rotation);}
    }
    /// <summary>
    /// Hotbar slots that hold a chair show it with the chair's own material. The slot's first
    /// material is kept, so a slot that holds anything else gets the game's own back.
    /// </summary>
    public sealed class FishingChairInventoryIcon : MonoBehaviour {
        /// <summary>
        /// The slot's material captured the first time RefreshAll sees the slot.
        /// </summary>
        Material original;
        /// <summary>
        /// Visits every inventory slot, active or not, adds this component on the first visit and
        /// records the slot's material before changing it.
        /// </summary>
        public static void RefreshAll() {
            foreach (var slot in FindObjectsByType<InventorySlot>(FindObjectsInactive.Include)) {
                if (slot.Renderer == null) continue;
                var icon = slot.GetComponent<FishingChairInventoryIcon>(); if (icon == null) { icon = slot.gameObject.AddComponent<FishingChairInventoryIcon>(); icon.original = slot.Renderer.sharedMaterial; }
                // The chair's first enabled renderer supplies the material; any other or empty
                // slot gets its original back.
                var model = ChairItem.Is(slot.Item) ? slot.Item.GetComponentsInChildren<Renderer>(true).FirstOrDefault(r => r.enabled) : null;
                slot.Renderer.sharedMaterial = model != null ? model.sharedMaterial : icon.original;
            }
        }
    }
    /// <summary>
    /// The game's own interaction on E is skipped while the add-on uses E.
    /// </summary>
    [HarmonyPatch(typeof(Interactable), nameof(Interactable.Interact))]
    static class InteractPatch { static bool Prefix() => Plugin.Instance == null || !Plugin.Instance.CapturesInteract(); }
    /// <summary>
    /// Every hover change on an interactable is passed to the plugin after the game handles it.
    /// </summary>
    [HarmonyPatch(typeof(Interactable), nameof(Interactable.SetHovered))]
    static class HoverPatch { static void Postfix(Interactable __instance, bool hovered) { if (Plugin.Instance != null) Plugin.Instance.SetHoveredInteractable(__instance, hovered); } }
    /// <summary>
    /// Runs before the game pays for and despawns the item, so the sold chair's record is dropped.
    /// </summary>
    [HarmonyPatch(typeof(MoneyManager), nameof(MoneyManager.SellItem))]
    static class SalePatch { static void Prefix(Item item) { if (Plugin.Instance != null) Plugin.Instance.CompleteSale(item); } }
}
