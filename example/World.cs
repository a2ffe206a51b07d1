// Host commands that build the world and look at it: player, give, chest, put, station, recipe, piece,
// walk, look, show, inv. Each makes or reads the stand-in game's own objects.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;

namespace Host
{
    /// <summary>
    /// Shared state is the game root, the inactive prefab holder, the hammer's piece table and the
    /// loaded profile, set up by EnsureGame and the player command. Commands reach EnsureGame
    /// directly or through Item or Spawn.
    /// </summary>
    internal static class World
    {
        /// <summary>
        /// Inactive holder for prefabs, so its children stay inactive in the scene and serve as
        /// templates; it is null until EnsureGame runs, and Prefab needs it.
        /// </summary>
        static GameObject _prefabs;
        /// <summary>
        /// Profile of the local player, set by the first player command; SaveCharacter writes it
        /// when the host exits.
        /// </summary>
        static PlayerProfile _profile;

        /// <summary>The build tool's pieces (the hammer): every `piece` made goes in it.</summary>
        public static PieceTable Hammer { get; private set; }

        /// <summary>The game's scene root and a hidden holder for prefabs, made on first use.</summary>
        public static void EnsureGame()
        {
            // Returns at once when a Game instance already exists. Below that, the order matters:
            // the holder must exist before Prefab and AddDemister parent things to it.
            if (Game.instance != null) return;
            GameObject game = new GameObject("_GameMain");
            game.AddComponent<Game>();
            Host.Named["_GameMain"] = game;
            _prefabs = new GameObject("_prefabs");
            _prefabs.SetActive(false);
            Host.Named["_prefabs"] = _prefabs;
            Hammer = Prefab("_hammer").AddComponent<PieceTable>();
            MachineCommands.AddDemister(_prefabs);
            // Saving is hooked to the host's exit; it does nothing until a local player with a
            // loaded profile exists.
            Host.Exiting += SaveCharacter;
        }

        static GameObject Prefab(string name)
        {
            // Parents to _prefabs, so this works only after EnsureGame has made the holder.
            GameObject go = new GameObject(name);
            go.transform.SetParent(_prefabs.transform);
            return go;
        }

        /// <summary>The token of a thing the script names (`$item_copperore`), shown as the script wrote it (`CopperOre`).</summary>
        internal static string Token(string kind, string name)
        {
            // For kind item and name CopperOre, this registers the word item_copperore as
            // CopperOre and returns $item_copperore. Names that differ only in case share one
            // word.
            string word = kind + "_" + name.ToLowerInvariant();
            Localization.instance.AddWord(word, name);
            return "$" + word;
        }

        /// <summary>
        /// Throws a HostError rather than returning null, so commands that need a player fail with
        /// a readable message.
        /// </summary>
        public static Player Me => Player.m_localPlayer != null ? Player.m_localPlayer : throw new HostError("no player yet");

        /// <summary>
        /// The owner uid of the object's ZDO, which is the game that writes it; the object must
        /// carry a ZNetView.
        /// </summary>
        internal static long OwnerOf(Component c) => c.GetComponent<ZNetView>().GetZDO().GetOwner();

        /// <summary>The item called NAME (token $item_name), made on first mention.</summary>
        public static ItemDrop Item(string name, int maxStack = 50)
        {
            // An item prefab that already has this name is reused, so maxStack only counts when
            // the item is first made here.
            EnsureGame();
            GameObject go = ObjectDB.instance.GetItemPrefab(name);
            if (go != null) return go.GetComponent<ItemDrop>();
            go = Prefab(name);
            go.AddComponent<ZNetView>();
            ItemDrop drop = go.AddComponent<ItemDrop>();
            ItemDrop.SharedData shared = drop.m_itemData.m_shared;
            shared.m_name = Token("item", name);
            shared.m_maxStackSize = maxStack;
            // Single-stack items may reach quality 4 and stackable ones only 1; a recipe for an
            // item that does not exist yet makes it with stacks of 1.
            shared.m_maxQuality = maxStack > 1 ? 1 : 4;
            // Its icon is named after it, so a drawn icon reads as the item.
            Texture2D tex = new Texture2D(32, 32) { name = name };
            shared.m_icons = new[] { Sprite.Create(tex, new Rect(0f, 0f, 32f, 32f), new Vector2(0.5f, 0.5f)) };
            drop.m_itemData.m_dropPrefab = go;
            // The new item is added to ObjectDB's item list, next to the prefabs that
            // GetItemPrefab was asked about above.
            ObjectDB.instance.m_items.Add(go);
            return drop;
        }

        /// <summary>ITEM N pairs from words[i..]; "or" between them makes any one of them enough.</summary>
        static Piece.Requirement[] Needs(string[] a, int i, out bool anyOne)
        {
            anyOne = false;
            var reqs = new List<Piece.Requirement>();
            // Example: the words `Wood 2 or Stone 3` give two requirements, 2 Wood and 3 Stone,
            // with anyOne true. An `or` anywhere, even first or last, only sets the flag; a name
            // without a count throws; no words at all give an empty array.
            while (i < a.Length)
            {
                if (a[i] == "or") { anyOne = true; i++; continue; }
                if (i + 1 >= a.Length) throw new HostError("expected: ITEM N");
                int n = (int)Host.Num(a[i + 1]);
                // The amount per level is set equal to the base amount.
                reqs.Add(new Piece.Requirement { m_resItem = Item(a[i]), m_amount = n, m_amountPerLevel = n });
                i += 2;
            }
            return reqs.ToArray();
        }

        static CraftingStation StationKind(string kind)
        {
            // Only workbench and forge are accepted. Each kind's prefab is made once under the
            // holder, is found afterwards by the name station_KIND, and has the m_name
            // $piece_workbench or $piece_forge.
            if (kind != "workbench" && kind != "forge") throw new HostError("no station kind " + kind + " (workbench|forge)");
            GameObject go = _prefabs.transform.Find("station_" + kind)?.gameObject;
            if (go != null) return go.GetComponent<CraftingStation>();
            CraftingStation s = Prefab("station_" + kind).AddComponent<CraftingStation>();
            s.m_name = "$piece_" + kind;
            return s;
        }

        static EffectList Effect(string name)
        {
            // One prefab per name, shared by every EffectList made for it, carrying a
            // TimedDestruction with a 1 second timeout.
            GameObject go = _prefabs.transform.Find(name)?.gameObject;
            if (go == null)
            {
                go = Prefab(name);
                go.AddComponent<TimedDestruction>().m_timeout = 1f;
            }
            return new EffectList { m_effectPrefabs = new[] { new EffectList.EffectData { m_prefab = go } } };
        }

        /// <summary>Builds a networked object as PLAYER's game does (its game owns it), then wakes it.</summary>
        internal static GameObject Build(string name, Vector3 at, Player by, Action<GameObject> parts) =>
            Spawn(name, at, OwnerOf(by), by.GetPlayerID(), parts);

        /// <summary>Makes a networked object in the game with that uid, then wakes it; a piece gets its creator.</summary>
        static GameObject Spawn(string name, Vector3 at, long uid, long creator, Action<GameObject> parts)
        {
            EnsureGame();
            GameObject go = null;
            // Everything runs as the game with this uid, so that game makes the object.
            ZNet.RunAs(uid, () =>
            {
                go = new GameObject(name);
                // Kept inactive while parts adds and fills its components, so they wake only once
                // they are fully set.
                go.SetActive(false);
                go.transform.position = at;
                go.AddComponent<ZNetView>();
                parts(go);
                go.SetActive(true);
                // The creator is set after activation and only when parts added a Piece; players
                // are spawned with creator 0.
                go.GetComponent<Piece>()?.SetCreator(creator);
            });
            // Registered outside the run, replacing any earlier thing that had the same name.
            Host.Named[name] = go;
            return go;
        }

        static void SaveCharacter()
        {
            // Saves only when both a loaded profile and a local player exist.
            if (_profile == null || Player.m_localPlayer == null) return;
            _profile.SavePlayerData(Player.m_localPlayer);
            _profile.Save();
        }

        // ---- commands

        [Command("player")]
        static void MakePlayer(string[] a)
        {
            EnsureGame();
            string name = a[0];
            Vector3 at = Host.At(a, 1);
            // The first player command makes the local player on this game; each later one adds a
            // peer with its own uid, so that player's object belongs to another game.
            bool local = Player.m_localPlayer == null;
            long uid = local ? ZNet.GetLocalUID() : ZNet.instance.AddPeer(name);
            GameObject go = Spawn(name, at, uid, 0, o =>
            {
                o.AddComponent<Player>();
                // Only the local player gets a PlayerController.
                if (local) o.AddComponent<PlayerController>();
            });
            Player p = go.GetComponent<Player>();
            var profile = new PlayerProfile(name);
            if (local)
            {
                // The profile is loaded before the player becomes local, then its saved data is
                // applied and every recipe made so far is learned; recipes made later are taught
                // by MakeRecipe.
                profile.Load();
                _profile = profile;
                ZNet.instance.SetPeerName(uid, name);
                p.SetLocalPlayer();
                profile.LoadPlayerData(p);
                foreach (Recipe r in ObjectDB.instance.m_recipes) p.AddKnownRecipe(r);
            }
            else p.SetPlayerID(profile.GetPlayerID(), name);
            Host.Say($"  {name}: player {p.GetPlayerID()} on {(local ? "this game" : "its own game")} (uid {uid})");
        }

        [Command("give")]
        static void Give(string[] a)
        {
            // `give [PLAYER] ITEM N`: the item and count are always the last two words, and a
            // player is read from the first word only when there are more than two words.
            Player p = a.Length > 2 ? Host.Get<Player>(a[0]) : Me;
            string item = a[a.Length - 2];
            int n = (int)Host.Num(a[a.Length - 1]);
            Inventory inv = p.GetInventory();
            ItemDrop drop = Item(item);
            // Counting before and after shows how much fit: giving 60 Coal when only 50 fit prints
            // the new total followed by (10 did not fit).
            int before = inv.CountItems(drop.m_itemData.m_shared.m_name);
            inv.AddItem(drop.gameObject, n);
            int added = inv.CountItems(drop.m_itemData.m_shared.m_name) - before;
            Host.Say($"  {p.GetPlayerName()} holds {before + added} {item}" + (added < n ? $" ({n - added} did not fit)" : ""));
        }

        [Command("chest")]
        static void Chest(string[] a)
        {
            // `chest NAME at X Z [by PLAYER]`: the builder words sit at 4 and 5 because the
            // position starts at index 1.
            Player by = a.Length > 5 && a[4] == "by" ? Host.Get<Player>(a[5]) : Me;
            Build(a[0], Host.At(a, 1), by, go =>
            {
                Piece piece = go.AddComponent<Piece>();
                piece.m_name = Token("piece", a[0]);
                AddChest(go, piece);
            });
        }

        [Command("put")]
        static void Put(string[] a)
        {
            Container c = Host.Get<Container>(a[0]);
            // `put CHEST ITEM N`.
            int n = (int)Host.Num(a[2]);
            ItemDrop drop = Item(a[1]);
            string token = drop.m_itemData.m_shared.m_name;
            int added = 0;
            // The chest's owner writes its contents.
            ZNet.RunAs(OwnerOf(c), () =>
            {
                Inventory inv = c.GetInventory();
                // The counts are taken inside the run, so added compares the inventory as the
                // owner's game sees it.
                int before = inv.CountItems(token);
                inv.AddItem(drop.gameObject, n);
                added = inv.CountItems(token) - before;
            });
            // After the frames, the chest is counted again, so the printed total is what it holds
            // at that point.
            Host.Frames(Host.FrameTime);
            Host.Say($"  {a[0]} holds {c.GetInventory().CountItems(token)} {a[1]}" + (added < n ? $" ({n - added} did not fit)" : ""));
        }

        [Command("station")]
        static void Station(string[] a)
        {
            // The kind is looked up first, so an unknown kind throws before anything is built.
            CraftingStation kind = StationKind(a[1]);
            Build(a[0], Host.At(a, 2), Me, go =>
            {
                go.AddComponent<Piece>().m_name = Token("piece", a[0]);
                CraftingStation s = go.AddComponent<CraftingStation>();
                // The station copies only its name and build range from the kind's prefab; it is
                // always built by the local player.
                s.m_name = kind.m_name;
                s.m_rangeBuild = kind.m_rangeBuild;
            });
            // `level N`: as many levels as its extensions would give it.
            if (a.Length > 6 && a[5] == "level") Host.Get(a[0]).GetComponent<ZNetView>().GetZDO().Set("level", (int)Host.Num(a[6]));
            Host.Frames(Host.FrameTime);
        }

        [Command("recipe")]
        static void MakeRecipe(string[] a)
        {
            // `recipe NAME at STATIONKIND needs ITEM N ...`: ingredients start at word 4.
            if (a.Length < 5 || a[1] != "at" || a[3] != "needs") throw new HostError("expected: recipe NAME at STATIONKIND needs ITEM N ...");
            EnsureGame();
            Recipe r = ScriptableObject.CreateInstance<Recipe>();
            r.name = "Recipe_" + a[0];
            // An item that already exists keeps its own stack size; a new one gets stacks of 1.
            r.m_item = ObjectDB.instance.GetItemPrefab(a[0]) != null ? Item(a[0]) : Item(a[0], 1);
            r.m_craftingStation = StationKind(a[2]);
            r.m_resources = Needs(a, 4, out bool anyOne);
            r.m_requireOnlyOneIngredient = anyOne;
            ObjectDB.instance.m_recipes.Add(r);
            // Only a local player that already exists learns the recipe here; a local player made
            // later learns every recipe when it is created.
            Player.m_localPlayer?.AddKnownRecipe(r);
        }

        [Command("piece")]
        static void MakePiece(string[] a)
        {
            if (a.Length < 4 || a[1] != "needs") throw new HostError("expected: piece NAME needs ITEM N ...");
            EnsureGame();
            // Pieces are prefabs under the holder, not placed objects; the hammer lists them, and
            // each one needs a workbench.
            GameObject go = Prefab(a[0]);
            go.AddComponent<ZNetView>();
            Piece piece = go.AddComponent<Piece>();
            piece.m_name = Token("piece", a[0]);
            piece.m_craftingStation = StationKind("workbench");
            piece.m_resources = Needs(a, 2, out _);
            // Any name that contains chest in any case, such as WoodChest, also gets a container.
            if (a[0].IndexOf("chest", StringComparison.OrdinalIgnoreCase) >= 0) AddChest(go, piece);
            Hammer.m_pieces.Add(go);
        }

        /// <summary>A 5x2 chest with its open and close sounds.</summary>
        static void AddChest(GameObject go, Piece piece)
        {
            // The container takes the piece's name token; 5 by 2 gives 10 slots, and the open and
            // close effects share one prefab each across all chests.
            Container c = go.AddComponent<Container>();
            c.m_name = piece.m_name;
            c.m_width = 5;
            c.m_height = 2;
            c.m_openEffects = Effect("sfx_chest_open");
            c.m_closeEffects = Effect("sfx_chest_close");
        }

        [Command("walk")]
        static void Walk(string[] a)
        {
            // The player is put at height 0 at the given X and Z.
            Me.transform.position = new Vector3(Host.Num(a[0]), 0f, Host.Num(a[1]));
            Host.Frames(Host.FrameTime);
        }

        /// <summary>`remove NAME`: the thing is taken down, for every game.</summary>
        [Command("remove")]
        static void Remove(string[] a)
        {
            ZNetScene.instance.Destroy(Host.Get(a[0]));
            Host.Frames(Host.FrameTime);
        }

        [Command("look")]
        static void Look(string[] a)
        {
            Player me = Me;
            // `look nothing` clears both hover fields.
            GameObject go = a[0] == "nothing" ? null : Host.Get(a[0]);
            me.m_hovering = go;
            // A creature is hovered only when the object has a Character.
            me.m_hoveringCreature = go != null ? go.GetComponent<Character>() : null;
            Host.Frames(Host.FrameTime);
        }

        [Command("show")]
        static void Show(string[] a)
        {
            GameObject go = Host.Get(a[0]);
            // A container on the object or one of its children is used first, otherwise the
            // Humanoid's own inventory.
            Inventory inv = go.GetComponentInChildren<Container>()?.GetInventory() ?? go.GetComponent<Humanoid>()?.GetInventory();
            if (inv != null) Host.Say("  items: " + Items(inv));
            ItemDrop drop = go.GetComponent<ItemDrop>();
            if (drop != null) Host.Say($"  item: {Localization.instance.Localize(drop.m_itemData.m_shared.m_name)} x{drop.m_itemData.m_stack}");
            ZNetView nv = go.GetComponent<ZNetView>();
            // Objects without a valid network view stop after the item lines.
            if (nv == null || !nv.IsValid()) return;
            ZDO zdo = nv.GetZDO();
            Host.Say($"  owner: {ZNet.instance.PeerName(zdo.GetOwner())}");
            // Every stored value is printed except items, whose contents the items line already
            // shows.
            foreach (KeyValuePair<string, object> kv in zdo.GetValues())
                if (kv.Key != "items") Host.Say($"  {kv.Key} = {Value(kv.Value)}");
        }

        [Command("inv")]
        static void Inv(string[] a) => Host.Say("  " + Me.GetPlayerName() + ": " + Items(Me.GetInventory()));

        static string Items(Inventory inv)
        {
            // Stacks are grouped by token and summed across slots: stacks of 50 and 20 Coal print
            // as Coal 70, and an empty inventory prints (none).
            var counts = new List<string>();
            foreach (var g in inv.GetAllItems().GroupBy(i => i.m_shared.m_name))
                counts.Add(Localization.instance.Localize(g.Key) + " " + g.Sum(i => i.m_stack));
            return counts.Count == 0 ? "(none)" : string.Join(", ", counts);
        }

        /// <summary>
        /// Floats keep up to three decimals, so 1.23456 prints as 1.235; vectors keep two. The
        /// invariant culture gives a decimal point in any locale.
        /// </summary>
        static string Value(object v) => v switch
        {
            float f => f.ToString("0.###", CultureInfo.InvariantCulture),
            Vector3 p => $"({p.x.ToString("0.##", CultureInfo.InvariantCulture)}, {p.y.ToString("0.##", CultureInfo.InvariantCulture)}, {p.z.ToString("0.##", CultureInfo.InvariantCulture)})",
            _ => Convert.ToString(v, CultureInfo.InvariantCulture),
        };
    }
}
