// Stand-in host: does what the game and BepInEx's chainloader do for the plug-in. It loads the plug-in DLLs named
// on its command line, builds a small world, runs frames, hands the plug-in the player's input from commands on
// standard input and prints the screen. Not the game.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace StandInHost
{
    public static class Host
    {
        const int CoatedHash = -166505142;
        static readonly CultureInfo Invariant = CultureInfo.InvariantCulture;
        static readonly List<GameObject> Plugins = new List<GameObject>();
        static Shader _shader;
        static Transform _prefabs;

        public static int Main(string[] args) { return Run(args, System.Console.In); }

        public static int Run(string[] args, TextReader commands)
        {
            StandIn.Reset();
            Chainloader.PluginInfos.Clear();
            Plugins.Clear();
            Player.m_localPlayer = null;
            // Here the --server flag sets the batch-mode flag directly. In Unity,
            // Application.isBatchMode is read-only and is true only when the player was started
            // with -batchmode.
            Application.isBatchMode = args.Contains("--server");
            int coatedAt = Array.IndexOf(args, "--coated");
            string[] coated = coatedAt >= 0 ? args[coatedAt + 1].Split(',') : new string[0];
            foreach (string dll in args.Where((a, i) => !a.StartsWith("--") && (coatedAt < 0 || i != coatedAt + 1))) Load(dll);
            BuildWorld(coated);
            string line;
            while ((line = commands.ReadLine()) != null)
            {
                string[] words = line.Trim().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                if (words.Length == 0 || words[0].StartsWith("#")) continue;
                if (words[0] == "quit") break;
                try { Command(words); }
                catch (Exception e) { System.Console.WriteLine("[host] " + line + ": " + e.Message); }
            }
            foreach (GameObject plugin in Plugins) Object.Destroy(plugin);
            StandIn.Reset();
            return 0;
        }

        /// <summary>As BepInEx's chainloader: each [BepInPlugin] class is registered and put on its own GameObject.</summary>
        static void Load(string path)
        {
            // Unlike this loop, BepInEx 5 adds every plug-in as a component of one shared manager
            // GameObject and orders plug-ins by their declared dependencies before loading them.
            // Here they load in the DLL's type order, each on its own object.
            Assembly assembly = Assembly.LoadFrom(Path.GetFullPath(path));
            foreach (Type type in assembly.GetTypes())
            {
                BepInPlugin metadata = type.GetCustomAttribute<BepInPlugin>();
                if (metadata == null || !typeof(BaseUnityPlugin).IsAssignableFrom(type)) continue;
                Chainloader.PluginInfos[metadata.GUID] = new PluginInfo { Metadata = metadata, Location = assembly.Location };
                var holder = new GameObject(metadata.Name);
                holder.AddComponent(type);
                Plugins.Add(holder);
            }
        }

        static T Make<T>(string name, Transform parent = null, Action<T> setup = null) where T : Component
        {
            var go = new GameObject(name);
            go.SetActive(false);
            if (parent) go.transform.SetParent(parent, false);
            T component = go.AddComponent<T>();
            setup?.Invoke(component);
            go.SetActive(true);
            return component;
        }

        static void SetField(object target, string name, object value)
        {
            target.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).SetValue(target, value);
        }

        static GameObject ItemPrefab(string name, int maxStack, ItemDrop.ItemData.ItemType type)
        {
            var go = new GameObject(name);
            go.transform.SetParent(_prefabs, false);
            var texture = new Texture2D(64, 64, TextureFormat.RGBA32, false) { name = name + "Icon" };
            go.AddComponent<ItemDrop>().m_itemData.m_shared = new ItemDrop.ItemData.SharedData
            {
                m_name = name, m_maxStackSize = maxStack, m_itemType = type,
                m_icons = new[] { Sprite.Create(texture, new Rect(0, 0, 64, 64), new Vector2(0.5f, 0.5f), 100f) }
            };
            go.GetComponent<ItemDrop>().m_itemData.m_dropPrefab = go;
            return go;
        }

        static GameObject PiecePrefab(string name, string title, WearNTear.MaterialType material, Vector3 size)
        {
            var go = new GameObject(name) { layer = 10 };
            go.transform.SetParent(_prefabs, false);
            go.AddComponent<Piece>().m_name = title;
            WearNTear wear = go.AddComponent<WearNTear>();
            wear.m_materialType = material;
            wear.m_noRoofWear = material != WearNTear.MaterialType.Stone;
            go.AddComponent<ZNetView>();
            BoxCollider box = go.AddComponent<BoxCollider>();
            box.size = size;
            box.center = new Vector3(0f, size.y / 2f, 0f);
            // Unity's Renderer is abstract and cannot be added as a component; this stub allows
            // it.
            go.AddComponent<Renderer>().sharedMaterial = new Material(_shader);
            return go;
        }

        static ItemDrop.ItemData NewItem(string prefab, int stack)
        {
            GameObject source = ObjectDB.instance.GetItemPrefab(prefab);
            ItemDrop.ItemData item = source.GetComponent<ItemDrop>().m_itemData.Clone();
            item.m_dropPrefab = source;
            item.m_stack = stack;
            return item;
        }

        static void Give(Inventory inventory, string prefab, int amount)
        {
            int max = ObjectDB.instance.GetItemPrefab(prefab).GetComponent<ItemDrop>().m_itemData.m_shared.m_maxStackSize;
            for (int left = amount; left > 0; left -= max)
                if (!inventory.AddItem(NewItem(prefab, Math.Min(left, max)))) { System.Console.WriteLine("[host] inventory full"); return; }
        }

        static void BuildWorld(string[] coated)
        {
            // Unity gives shaders through Shader.Find and has no public constructor for them; this
            // stub lets one be made by name.
            _shader = new Shader("Custom/Piece");
            _prefabs = new GameObject("_Prefabs").transform;
            _prefabs.gameObject.SetActive(false);
            Localization.instance = new Localization();
            foreach (var pair in new[] { "piece_woodwall:Wood wall", "piece_woodbeam:Core wood beam", "piece_stonewall:Stone wall", "piece_workbench:Workbench", "piece_chest:Chest", "piece_ward:Ward" })
                Localization.instance.m_translations[pair.Split(':')[0]] = pair.Split(':')[1];

            // The menu's ObjectDB, as the main menu has it.
            GameObject hammer = ItemPrefab("Hammer", 1, ItemDrop.ItemData.ItemType.Tool);
            var attach = new GameObject("attach");
            attach.transform.SetParent(hammer.transform, false);
            attach.AddComponent<Renderer>().sharedMaterial = new Material(_shader);
            ItemDrop.ItemData.SharedData hammerData = hammer.GetComponent<ItemDrop>().m_itemData.m_shared;
            hammerData.m_attack.m_attackAnimation = "swing_hammer";
            hammerData.m_buildPieces = ScriptableObject.CreateInstance<PieceTable>();
            var items = new List<GameObject> { hammer, ItemPrefab("Wood", 50, ItemDrop.ItemData.ItemType.Material), ItemPrefab("Resin", 50, ItemDrop.ItemData.ItemType.Material) };
            ObjectDB menu = Make<ObjectDB>("ObjectDB (menu)", null, db => db.m_items = new List<GameObject>(items));

            // The world: pieces, its ObjectDB filled from the menu's, the network scene.
            GameObject workbench = PiecePrefab("piece_workbench", "$piece_workbench", WearNTear.MaterialType.Wood, new Vector3(2f, 1f, 1f));
            workbench.AddComponent<CraftingStation>().m_name = "$piece_workbench";
            hammerData.m_buildPieces.m_pieces.Add(workbench);
            GameObject chest = PiecePrefab("chest", "$piece_chest", WearNTear.MaterialType.Wood, new Vector3(1f, 1f, 1f));
            chest.AddComponent<Container>();
            GameObject ward = PiecePrefab("ward", "$piece_ward", WearNTear.MaterialType.Wood, new Vector3(0.3f, 1f, 0.3f));
            ward.AddComponent<PrivateArea>().m_radius = 3f;
            ward.GetComponent<PrivateArea>().m_creator = 2;
            var pieces = new List<GameObject> { workbench, chest, ward,
                PiecePrefab("wood_wall", "$piece_woodwall", WearNTear.MaterialType.Wood, new Vector3(2f, 2f, 0.2f)),
                PiecePrefab("hardwood_beam", "$piece_woodbeam", WearNTear.MaterialType.HardWood, new Vector3(0.3f, 2f, 0.3f)),
                PiecePrefab("stone_wall", "$piece_stonewall", WearNTear.MaterialType.Stone, new Vector3(2f, 2f, 0.4f)),
                PiecePrefab("warded_wall", "$piece_woodwall", WearNTear.MaterialType.Wood, new Vector3(2f, 2f, 0.2f)),
                PiecePrefab("far_wall", "$piece_woodwall", WearNTear.MaterialType.Wood, new Vector3(4f, 3f, 0.2f)) };
            Make<ObjectDB>("ObjectDB").CopyOtherDB(menu);
            new ZDOMan();
            ZInput.instance = new ZInput();
            Make<ZNet>("ZNet");
            Make<ZNetScene>("ZNetScene", null, scene => scene.m_prefabs = pieces.Concat(items).ToList());
            Make<Game>("Game");
            Make<ZoneSystem>("ZoneSystem");
            var places = new Dictionary<string, Vector3>
            {
                { "piece_workbench", new Vector3(0f, 0f, -2f) }, { "wood_wall", new Vector3(1.5f, 0f, 3f) }, { "hardwood_beam", new Vector3(3.5f, 0f, 2f) },
                { "stone_wall", new Vector3(-2.5f, 0f, 3f) }, { "warded_wall", new Vector3(4f, 0f, -1f) }, { "ward", new Vector3(5f, 0f, -1f) },
                { "far_wall", new Vector3(0f, 0f, 20f) }, { "chest", new Vector3(-3f, 0f, -2f) }
            };
            foreach (var place in places)
            {
                ZDO zdo = ZDOMan.instance.CreateNewZDO(place.Value, place.Key.GetStableHashCode());
                if (coated.Contains(place.Key)) zdo.Set(CoatedHash, true);
            }
            ZNetScene.instance.CreateDestroyObjects();
            Give(Object.FindObjectsByType<Container>(FindObjectsSortMode.None)[0].m_inventory = new Inventory("Chest", null, 5, 2), "Resin", 5);

            // Weather, mist, camera, HUD, GUI and the managers they use.
            EnvMan env = Make<EnvMan>("EnvMan");
            env.m_environments.Add(new EnvSetup { m_name = "Clear", m_fogDensityDay = 0.002f });
            env.m_environments.Add(new EnvSetup { m_name = "Rain", m_isWet = true, m_fogDensityDay = 0.01f, m_rainCloudAlpha = 1f });
            env.m_environments.Add(new EnvSetup { m_name = "Mistlands", m_fogDensityDay = 0.05f, m_psystems = new GameObject[0], m_envObject = new GameObject("MistlandsEnv") });
            MistSource<ParticleMist>("ParticleMist", new Vector3(0f, 2f, 30f));
            MistSource<MistEmitter>("MistEmitter", new Vector3(10f, 2f, 30f));
            MistSource<DistantFogEmitter>("DistantFogEmitter", new Vector3(-10f, 2f, 60f));
            Make<MessageHud>("MessageHud");
            Make<MaterialMan>("MaterialMan");
            Make<CameraEffects>("CameraEffects");
            Make<AudioMan>("AudioMan", null, audio =>
            {
                // In Unity, an AudioMixer is an asset that cannot be made with new, and its groups
                // are looked up with FindMatchingGroups rather than edited as a list. The stub
                // builds both in code.
                audio.m_masterMixer = new AudioMixer { name = "Master" };
                foreach (string group in new[] { "Master", "SFX", "GUI" }) audio.m_masterMixer.groups.Add(new AudioMixerGroup { name = group });
                audio.m_guiMixer = audio.m_masterMixer.groups[2];
            });
            Camera main = Make<Camera>("Main Camera");
            main.gameObject.AddComponent<GameCamera>().m_skyCamera = Make<Camera>("SkyCamera", main.transform);
            Make<Hud>("Hud", null, BuildHud);
            Make<InventoryGui>("InventoryGui", null, BuildInventoryGui);
            EventSystem.current = Make<EventSystem>("EventSystem");
            if (!Application.isBatchMode) BuildPlayer();
        }

        static void MistSource<T>(string name, Vector3 position) where T : MonoBehaviour
        {
            T source = Make<T>(name, null, s =>
            {
                var particles = new GameObject(name + " particles");
                particles.transform.SetParent(s.transform, false);
                particles.AddComponent<ParticleSystem>();
                particles.AddComponent<ParticleSystemRenderer>();
            });
            source.transform.position = position;
        }

        static T Child<T>(Transform parent, string name) where T : Component
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            return go.AddComponent<T>();
        }

        static void BuildHud(Hud hud)
        {
            hud.m_buildHud = new GameObject("BuildHud");
            hud.m_buildHud.transform.SetParent(hud.transform, false);
            Transform build = hud.m_buildHud.transform;
            hud.m_buildSelection = Child<Text>(build, "SelectedPiece");
            hud.m_buildIcon = Child<Image>(build, "BuildIcon");
            hud.m_pieceDescription = Child<Text>(build, "PieceDescription");
            hud.m_requirementItems = Enumerable.Range(0, 3).Select(i => Child<Image>(build, "Requirement" + i).gameObject).ToArray();
            hud.m_buildUi = Child<BuildPanel>(build, "PieceSelection");
            hud.m_closePieceSelectionButton = Child<Button>(build, "ClosePieceSelection");
            SetField(hud, "m_snappingIcon", Child<Image>(build, "SnappingIcon"));
            hud.m_crosshair = Child<Image>(hud.transform, "Crosshair");
            hud.m_hoverName = Child<Text>(hud.transform, "HoverName");
            hud.m_pieceHealthBar = Child<GuiBar>(hud.transform, "PieceHealth");
            hud.m_pieceHealthRoot = (RectTransform)hud.m_pieceHealthBar.transform;
        }

        static void BuildInventoryGui(InventoryGui gui)
        {
            Canvas canvas = Child<Canvas>(gui.transform, "Canvas");
            Transform panel = Child<Image>(canvas.transform, "CraftingPanel").transform;
            ((RectTransform)panel).sizeDelta = new Vector2(600f, 500f);
            panel.position = new Vector3(1400f, 500f, 0f);
            gui.m_craftButton = Child<Button>(panel, "CraftButton");
            ((RectTransform)gui.m_craftButton.transform).sizeDelta = new Vector2(200f, 50f);
            gui.m_craftButton.transform.position = new Vector3(1500f, 300f, 0f);
            gui.m_craftButton.gameObject.AddComponent<Image>();
            panel.gameObject.SetActive(false);
        }

        static void BuildPlayer()
        {
            Player player = Make<Player>("Player", null, p =>
            {
                p.gameObject.layer = 9;
                p.m_eye = new GameObject("Eye").transform;
                p.m_eye.SetParent(p.transform, false);
                p.m_eye.localPosition = new Vector3(0f, 1.6f, 0f);
                p.m_visual = new GameObject("Visual");
                p.m_visual.transform.SetParent(p.transform, false);
                foreach (string part in new[] { "Body", "Hair" })
                {
                    var renderer = new GameObject(part);
                    renderer.transform.SetParent(p.m_visual.transform, false);
                    renderer.AddComponent<Renderer>();
                }
                p.m_visEquipment = p.gameObject.AddComponent<VisEquipment>();
                p.m_visEquipment.m_backTool = new GameObject("BackTool").transform;
                p.m_visEquipment.m_backTool.SetParent(p.transform, false);
            });
            Inventory inventory = player.GetInventory();
            Give(inventory, "Hammer", 1);
            Give(inventory, "Wood", 20);
            Give(inventory, "Resin", 1);
        }

        static WearNTear PieceNamed(string name)
        {
            return Object.FindObjectsByType<WearNTear>(FindObjectsSortMode.None).FirstOrDefault(w => w.gameObject.name == name)
                ?? throw new ArgumentException("no piece " + name);
        }

        static void Frames(int count) { for (int i = 0; i < count; i++) StandIn.Step(); }

        static void Command(string[] w)
        {
            Player player = Player.m_localPlayer;
            switch (w[0])
            {
                case "press":
                case "hold":
                    string[] keys = w[1].Split('+');
                    // Unity's Input reads the keyboard and mouse itself. This stub's Input is
                    // filled by hand: each key is held through the given frames, then released and
                    // reported as up for one more frame.
                    foreach (string key in keys) { Input.Held.Add(key); Input.Down.Add(key); }
                    Frames(w[0] == "hold" ? int.Parse(w[2]) : 1);
                    foreach (string key in keys) { Input.Held.Remove(key); Input.Up.Add(key); }
                    Frames(1);
                    break;
                case "mouse":
                    Input.MouseDelta = new Vector2(float.Parse(w[1], Invariant), float.Parse(w[2], Invariant));
                    Frames(1);
                    break;
                case "stick":
                    Input.LeftStick = new Vector2(float.Parse(w[1], Invariant), float.Parse(w[2], Invariant));
                    Input.RightStick = new Vector2(float.Parse(w[3], Invariant), float.Parse(w[4], Invariant));
                    Frames(1);
                    break;
                case "pad": Input.GamepadActive = w[1] == "on"; break;
                case "click":
                    StandIn.Click = new Vector2(float.Parse(w[1], Invariant), float.Parse(w[2], Invariant));
                    Frames(1);
                    break;
                case "frames": Frames(int.Parse(w[1])); break;
                case "equip":
                    player.EquipItem(player.GetInventory().GetAllItems().FirstOrDefault(i => i.m_dropPrefab && i.m_dropPrefab.name == w[1])
                        ?? throw new ArgumentException("no " + w[1] + " in the inventory"));
                    Frames(1);
                    break;
                case "aim":
                    BoxCollider box = PieceNamed(w[1]).GetComponent<BoxCollider>();
                    Vector3 target = box.transform.position + box.center;
                    Vector3 d = (target - player.GetEyePoint()).normalized;
                    player.Look((float)(Math.Atan2(d.x, d.z) * 180d / Math.PI), (float)(-Math.Asin(d.y) * 180d / Math.PI));
                    Frames(1);
                    break;
                case "give": Give(player.GetInventory(), w[1], int.Parse(w[2])); break;
                case "goto":
                    player.transform.position = new Vector3(float.Parse(w[1], Invariant), float.Parse(w[2], Invariant), float.Parse(w[3], Invariant));
                    Frames(1);
                    break;
                case "inventory":
                    if (w[1] == "open") InventoryGui.instance.Show(); else InventoryGui.instance.Hide();
                    Frames(1);
                    break;
                case "craft":
                    if (!InventoryGui.IsVisible()) throw new InvalidOperationException("the crafting panel is closed");
                    InventoryGui.instance.SelectRecipe(ObjectDB.instance.m_recipes.FirstOrDefault(r => r && r.m_item && r.m_item.gameObject.name == w[1])
                        ?? throw new ArgumentException("no recipe for " + w[1]));
                    InventoryGui.instance.OnCraftPressed(w.Length > 2 ? int.Parse(w[2]) : 1);
                    Frames(1);
                    break;
                case "weather": EnvMan.instance.m_currentEnv = w[1]; Frames(1); break;
                case "damage": player.Damage(float.Parse(w[1], Invariant)); Frames(1); break;
                case "focus":
                    // Unity sets the focus state and sends OnApplicationFocus to scripts on its
                    // own when the window gains or loses focus; the host does both by hand here.
                    Application.isFocused = w[1] == "on";
                    StandIn.Broadcast("OnApplicationFocus", Application.isFocused);
                    Frames(1);
                    break;
                case "remote-coat":
                    Receive(PieceNamed(w[1]).GetComponent<ZNetView>().GetZDO(), true);
                    Frames(1);
                    break;
                case "status": Status(); break;
                default: throw new ArgumentException("unknown command");
            }
        }

        /// <summary>A client's update of the object, with the coating flag as given, arrives and is deserialized.</summary>
        public static void Receive(ZDO zdo, bool coated)
        {
            ZDO client = zdo.Clone();
            client.Set(CoatedHash, coated);
            var package = new ZPackage();
            client.Serialize(package);
            package.SetPos(0);
            zdo.Deserialize(package);
        }

        static string Rot(Quaternion q) { return q.eulerAngles.ToString(); }

        static void Status()
        {
            var o = new List<string> { "== status frame=" + Time.frameCount };
            if (MessageHud.instance) { o.AddRange(MessageHud.instance.m_shown.Select(m => "message " + m)); MessageHud.instance.m_shown.Clear(); }
            Hud hud = Hud.instance;
            if (Player.m_localPlayer) o.Add("hud build=" + hud.m_buildHud.activeSelf + " selection=\"" + hud.m_buildSelection.text + "\" icon=" + (hud.m_buildIcon.enabled && hud.m_buildIcon.sprite ? hud.m_buildIcon.sprite.name : "none")
                + " requirements shown=" + hud.m_requirementItems.Count(r => r.activeSelf) + " description=\"" + hud.m_pieceDescription.text.Replace("\n", "\\n") + "\"");
            if (Player.m_localPlayer) o.Add("hover name=\"" + hud.m_hoverName.text.Replace("\n", "\\n") + "\" crosshair=" + hud.m_crosshair.color + " health " + (hud.m_pieceHealthRoot.gameObject.activeSelf ? "shown " + hud.m_pieceHealthBar.m_value.ToString("0.00", Invariant) : "hidden"));
            o.AddRange(StandIn.Buttons.Select(b => "button \"" + b + "\""));
            Camera main = Utils.GetMainCamera();
            o.Add("camera pos=" + main.transform.position + " rot=" + Rot(main.transform.rotation) + " fov=" + main.fieldOfView.ToString(Invariant) + " near=" + main.nearClipPlane.ToString(Invariant));
            foreach (Camera camera in Object.FindObjectsByType<Camera>(FindObjectsSortMode.None))
                o.Add("camera " + camera.name + " fov=" + camera.fieldOfView.ToString(Invariant) + " drew mist=" + camera.Drawn.Count(r => r is ParticleSystemRenderer));
            Player player = Player.m_localPlayer;
            if (player)
            {
                ItemDrop.ItemData right = player.RightItem;
                GameObject back = player.m_visEquipment.m_backItem;
                o.Add("player pos=" + player.transform.position + " equipped=" + (right != null ? right.m_dropPrefab.name : "none") + " back=" + (back ? back.name + " rot=" + Rot(back.transform.rotation) : "none")
                    + " body=" + (player.m_visual.GetComponentsInChildren<Renderer>(true).All(r => r.forceRenderingOff) ? "hidden" : "visible") + " attacks=" + player.m_attacks + " guardian=" + player.m_guardianPowers);
                o.Add("inventory " + string.Join(", ", player.GetInventory().GetAllItems().Select(i => i.m_dropPrefab.name + " x" + i.m_stack)));
                o.Add("known recipes: " + string.Join(", ", player.KnownRecipes));
                o.Add("stats " + string.Join(", ", Game.instance.GetPlayerProfile().m_stats.Select(s => s.Key + "=" + s.Value)));
            }
            foreach (ZNetView view in ZNetScene.instance.Instances.OrderBy(v => v.name))
            {
                WearNTear wear = view.GetComponent<WearNTear>();
                Color? tint = MaterialMan.instance.Get(view.gameObject, ShaderProps._Color);
                o.Add("piece " + view.name + " coated=" + view.GetZDO().GetBool(CoatedHash, false) + " health=" + (wear.GetHealthPercentage() * 100f).ToString("0.0", Invariant) + "% tint="
                    + (tint.HasValue ? tint.ToString() : "none") + " noRoofWear=" + wear.m_noRoofWear + " zdo=" + view.GetZDO().m_uid
                    + (view.GetComponent<Container>() ? " holds " + string.Join(", ", view.GetComponent<Container>().m_inventory.GetAllItems().Select(i => i.m_dropPrefab.name + " x" + i.m_stack)) : ""));
            }
            EnvMan env = EnvMan.instance;
            o.Add("environment applied=" + env.m_appliedName + " fog=" + env.m_appliedFog.ToString("0.000", Invariant) + " sun=" + env.m_appliedSun.ToString("0.00", Invariant) + " current=" + env.m_currentEnv);
            o.AddRange(AudioSource.Played.Select(p => "sound " + p));
            AudioSource.Played.Clear();
            foreach (string line in o) System.Console.WriteLine(line);
        }
    }
}
