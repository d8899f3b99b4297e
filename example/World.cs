// The game's part of the example: its component classes, prefabs and objects, built from the
// stand-ins in stubs/.
using System.Collections.Generic;
using TMPro;
using UnityEngine;

// A light with a public field of each type the editor lists, and a setter for its "fuel" key.
public class Lantern : MonoBehaviour
{
    public int m_charges = 3;
    public float m_range = 8.5f;
    public bool m_flicker = true;
    public Vector3 m_flameOffset = new Vector3(0f, 0.5f, 0f);
    public string m_label = "Lantern";
    public GameObject m_flameFx;
    public ItemDrop m_fuelItem;
    /// <summary>
    /// Private, so "show" lists it through reflection, and it changes only through SetFuel.
    /// </summary>
    private float m_fuel;

    public void SetFuel(float fuel) => m_fuel = fuel;
}

public class Storage : MonoBehaviour
{
    public int m_slots = 8;
}

// Takes its stored keys from Storage.
public class Crate : Storage
{
}

public class World
{
    /// <summary>
    /// Used as the player's eye offset and as the height of the three objects placed in a row, so
    /// facing them gives a level look direction.
    /// </summary>
    public const float EyeHeight = 1.6f;
    /// <summary>
    /// Holds only loaded instances, plus a "name/flame" entry for each one that has a child. Zdos
    /// holds every placed object, loaded or not.
    /// </summary>
    public readonly Dictionary<string, GameObject> Objects = new Dictionary<string, GameObject>();
    public readonly Dictionary<string, ZDO> Zdos = new Dictionary<string, ZDO>();
    /// <summary>
    /// Every root and prefab is recorded here so Destroy can remove them all.
    /// </summary>
    public readonly List<GameObject> Roots = new List<GameObject>();
    public Player Player;
    public ZNetScene Scene;
    private ZDOMan _zdoMan;

    public World()
    {
        // The order matters. Scene must exist before BuildPrefabs registers prefabs with it, and
        // prefabs must exist before BuildObjects instantiates them from ZDOs.
        BuildHud();
        _zdoMan = new ZDOMan(1);
        Scene = Root("_NetScene").AddComponent<ZNetScene>();
        BuildPrefabs();
        BuildObjects();
        BuildGame();
    }

    private GameObject Root(string name, params System.Type[] components)
    {
        var gameObject = new GameObject(name, components);
        Roots.Add(gameObject);
        return gameObject;
    }

    private static TMP_FontAsset Font(string name, string characters)
    {
        var font = new TMP_FontAsset { name = name, material = new Material { name = name + " Material" } };
        font.TryAddCharacters(characters);
        return font;
    }

    private void BuildHud()
    {
        const string latin = " !\"#$%&'()*+,-./0123456789:;<=>?@ABCDEFGHIJKLMNOPQRSTUVWXYZ[\\]^_`abcdefghijklmnopqrstuvwxyz{|}~·•";
        GameObject canvas = Root("GUI", typeof(RectTransform), typeof(Canvas));
        // With scale factor 1.5, the canvas is sized 1920x1080 / 1.5 = 1280x720 units, so it fills
        // a 1080p screen.
        canvas.GetComponent<Canvas>().scaleFactor = 1.5f;
        canvas.GetComponent<RectTransform>().sizeDelta = new Vector2(1920f, 1080f) / 1.5f;
        var root = new GameObject("hudroot", typeof(RectTransform));
        root.transform.SetParent(canvas.transform, false);
        // Zero-to-one anchors with a zero size delta stretch the HUD root over the whole canvas.
        root.GetComponent<RectTransform>().anchorMin = Vector2.zero;
        root.GetComponent<RectTransform>().anchorMax = Vector2.one;
        root.GetComponent<RectTransform>().sizeDelta = Vector2.zero;
        var hoverName = new GameObject("HoverName", typeof(RectTransform)).AddComponent<TextMeshProUGUI>();
        hoverName.transform.SetParent(root.transform, false);
        // The font is given only the characters in latin.
        hoverName.font = Font("Norse SDF", latin);
        Hud hud = canvas.AddComponent<Hud>();
        hud.m_rootObject = root;
        hud.m_hoverName = hoverName;

        GameObject popup = Root("UnifiedPopup", typeof(RectTransform));
        var body = new GameObject("BodyText", typeof(RectTransform)).AddComponent<TextMeshProUGUI>();
        body.transform.SetParent(popup.transform, false);
        // This font also gets the star and key glyphs that the other font lacks.
        body.font = Font("AveriaSansLibre-Regular SDF", latin + "★☆🔑");
        popup.AddComponent<UnifiedPopup>();

        foreach (string name in new[] { "woodpanel_trophys", "item_background", "text_field", "button", "button_highlight", "button_pressed", "button_disabled", "Background", "UISprite" })
            Sprite.Create(new Texture2D(1, 1, TextureFormat.RGBA32, false), new Rect(0, 0, 1, 1), new Vector2(0.5f, 0.5f)).name = name;
        new Material { name = "litpanel" };
    }

    private GameObject Prefab(string name, params System.Type[] components)
    {
        var prefab = new GameObject(name, components);
        Roots.Add(prefab);
        // Registering with the scene lets Scene.CreateObject build an instance from a ZDO's prefab
        // hash.
        Scene.AddPrefab(prefab);
        return prefab;
    }

    private void BuildPrefabs()
    {
        GameObject flame = Prefab("fx_flame", typeof(Renderer));
        Prefab("resin", typeof(ItemDrop));
        Prefab("coal", typeof(ItemDrop));
        foreach (string name in new[] { "lantern_iron", "lantern_bronze" })
        {
            GameObject lantern = Prefab(name, typeof(ZNetView), typeof(Lantern), typeof(Collider));
            // The child is named "flame" and sits 0.5 up, the same offset as m_flameOffset's
            // default. m_flameFx points at the separate fx_flame prefab, not at this child.
            new GameObject("flame", typeof(Renderer)).transform.SetParent(lantern.transform, false);
            lantern.transform.GetChild(0).localPosition = new Vector3(0f, 0.5f, 0f);
            lantern.GetComponent<Lantern>().m_flameFx = flame;
        }
        Prefab("crate_wood", typeof(ZNetView), typeof(Crate), typeof(Collider), typeof(Renderer));
        Prefab("rock", typeof(ZNetView), typeof(Renderer));
        Prefab("bush", typeof(ZNetView), typeof(Collider));
        Prefab("marker", typeof(ZNetView));
    }

    private ZDO Place(string name, string prefab, Vector3 position, bool load = true)
    {
        // The ZDO links to its prefab through the stable hash of the prefab's name, which must
        // match a name registered in BuildPrefabs.
        ZDO zdo = _zdoMan.CreateNewZDO(position, prefab.GetStableHashCode());
        Zdos[name] = zdo;
        // An unloaded object gets a ZDO but no GameObject and no Objects entry.
        if (!load) return zdo;
        GameObject instance = Scene.CreateObject(zdo);
        Roots.Add(instance);
        Objects[name] = instance;
        // The first child is registered as, for example, "lantern1/flame".
        if (instance.transform.childCount > 0) Objects[name + "/flame"] = instance.transform.GetChild(0).gameObject;
        return zdo;
    }

    private void BuildObjects()
    {
        ZDO lantern = Place("lantern1", "lantern_iron", new Vector3(0f, 0f, 5f));
        // Keys are stored by the stable hash of their names, so "show" prints the hash rather than
        // "fuel".
        lantern.Set("fuel".GetStableHashCode(), 2.5f);
        lantern.Set("spawn_point".GetStableHashCode(), new Vector3(0f, 0f, 5f));
        lantern.Set("flame_rotation".GetStableHashCode(), new Quaternion(0f, 0.7071068f, 0f, 0.7071068f));
        lantern.Set("color".GetStableHashCode(), 2);
        lantern.Set("enabled".GetStableHashCode(), true);
        lantern.Set("lit_time".GetStableHashCode(), 638712345678901234L);
        lantern.Set("inscription".GetStableHashCode(), "Keep\nburning");
        lantern.Set("rune".GetStableHashCode(), new byte[] { 1, 2, 3, 4 });
        lantern.Set("mystery_value".GetStableHashCode(), 7);

        foreach ((string name, string prefab, Vector3 position, bool load) in new[]
        {
            ("lantern2", "lantern_iron", new Vector3(4f, 0f, 6f), true),
            ("lantern3", "lantern_bronze", new Vector3(-3f, 0f, 4f), true),
            ("lantern_far", "lantern_iron", new Vector3(28f, 0f, 28f), true),
            ("lantern_north", "lantern_iron", new Vector3(0f, 0f, 35f), true),
            ("lantern_unloaded", "lantern_iron", new Vector3(-10f, 0f, 10f), false),
        })
        {
            // Every other lantern, including the unloaded one, gets a fuel value of 1.
            Place(name, prefab, position, load).Set("fuel".GetStableHashCode(), 1f);
        }

        ZDO crate = Place("crate1", "crate_wood", new Vector3(2f, 0f, 3f));
        crate.Set("item".GetStableHashCode(), "resin".GetStableHashCode());
        crate.Set("stack".GetStableHashCode(), 20);
        crate.Set("creator", new ZDOID(7, 42));
        // Links the crate's ZDO to lantern1's ZDO with a SyncTransform connection.
        crate.SetConnection(ZDOExtraData.ConnectionType.SyncTransform, lantern.m_uid);

        // Three objects 1.5 units apart along x, all at eye height.
        Place("bush", "bush", new Vector3(-6f, EyeHeight, 0f));
        Place("marker", "marker", new Vector3(-7.5f, EyeHeight, 0f));
        Place("rock", "rock", new Vector3(-9f, EyeHeight, 0f));
    }

    private void BuildGame()
    {
        GameObject player = Root("Player", typeof(Player), typeof(PlayerController));
        Player = player.GetComponent<Player>();
        // Made the local player so that lookups of the local player find this instance.
        Player.m_localPlayer = Player;
        var eye = new GameObject("EyePos");
        eye.transform.SetParent(player.transform, false);
        eye.transform.localPosition = new Vector3(0f, EyeHeight, 0f);
        Player.m_eye = eye.transform;
        // The game's managers share one object. Host reaches them through
        // GameCamera.instance.GetComponent.
        Root("_GameMain", typeof(GameCamera), typeof(Chat), typeof(Console), typeof(Menu), typeof(InventoryGui), typeof(Minimap));
    }

    public void Destroy()
    {
        foreach (GameObject root in Roots) Object.Destroy(root);
    }
}
