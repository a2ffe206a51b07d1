// Host commands for the machines and for what lies on the ground: machine, use, hover, ground. Each
// builds or plays the stand-in game's own objects.
using System.Linq;
using UnityEngine;

namespace Host
{
    /// <summary>
    /// Every command here receives a, the words after the command name, so a[0] is the first word
    /// the script wrote after it.
    /// </summary>
    internal static class MachineCommands
    {
        /// <summary>
        /// One counter shared by every ground command, so handles stay unique across items: Coal@1,
        /// Coal@2, then Wood@3.
        /// </summary>
        static int _dropped;

        /// <summary>The Demister's status effect and its ball (particles and a light), as ObjectDB has them.</summary>
        public static void AddDemister(GameObject prefabs)
        {
            // The ball is parented under the inactive prefab holder that EnsureGame passes in, so
            // it stays inactive there; the status effect reaches it only through m_ballPrefab.
            GameObject ball = new GameObject("demister_ball");
            ball.transform.SetParent(prefabs.transform);
            ball.AddComponent<ZNetView>();
            ball.AddComponent<Demister>();
            GameObject glow = new GameObject("glow");
            // Parented with worldPositionStays false, so the glow keeps a zero local position and
            // sits at the ball's origin.
            glow.transform.SetParent(ball.transform, false);
            glow.AddComponent<ParticleSystem>();
            glow.AddComponent<ParticleSystemRenderer>();
            glow.AddComponent<Light>().range = 6f;
            SE_Demister se = ScriptableObject.CreateInstance<SE_Demister>();
            se.name = "Demister";
            se.m_name = "$se_demister";
            se.m_ballPrefab = ball;
            // Registered through ObjectDB.instance, so a game must exist first; EnsureGame calls
            // this right after it makes the holder.
            ObjectDB.instance.m_StatusEffects.Add(se);
        }

        static Switch Part(GameObject go, string name)
        {
            // Makes a named child carrying a Switch whose m_name is that same name; the machine
            // setups store the returned switch in the machine's fields, which is where UsePoint
            // later looks for it.
            GameObject child = new GameObject(name);
            child.transform.SetParent(go.transform, false);
            Switch sw = child.AddComponent<Switch>();
            sw.m_name = name;
            return sw;
        }

        static Transform Point(GameObject go, string name, float forward)
        {
            // An empty child placed along the parent's local z axis at the given distance, used as
            // a marked position such as where output appears.
            Transform t = new GameObject(name).transform;
            t.SetParent(go.transform, false);
            t.localPosition = new Vector3(0f, 0f, forward);
            return t;
        }

        /// <summary>
        /// World.Item makes either item on first mention, so a conversion can name items no script
        /// has given yet.
        /// </summary>
        static Smelter.ItemConversion Ore(string from, string to) =>
            new Smelter.ItemConversion { m_from = World.Item(from), m_to = World.Item(to) };

        /// <summary>`machine NAME smelter|kiln|cooking|fermenter|fire|shield|turret at X Z [by PLAYER]`</summary>
        [Command("machine")]
        static void Machine(string[] a)
        {
            // Five words are the least: NAME KIND at X Z, with Host.At reading the position from
            // index 2 on.
            if (a.Length < 5) throw new HostError("expected: machine NAME KIND at X Z [by PLAYER]");
            // The builder is optional and must be written as `by PLAYER` in words 5 and 6;
            // otherwise the local player builds it, and World.Me throws when there is none yet.
            Player by = a.Length > 6 && a[5] == "by" ? Host.Get<Player>(a[6]) : World.Me;
            // This only picks the setup; Spawn runs it later on the new object while that object
            // is still inactive, so every field is set before the components wake. An unknown kind
            // throws here, before anything is built.
            System.Action<GameObject> parts = a[1] switch
            {
                "smelter" => go =>
                {
                    go.AddComponent<Piece>().m_name = "$piece_smelter";
                    Smelter s = go.AddComponent<Smelter>();
                    s.m_name = "$piece_smelter";
                    s.m_fuelItem = World.Item("Coal");
                    s.m_maxOre = 10;
                    s.m_maxFuel = 20;
                    s.m_fuelPerProduct = 2;
                    s.m_secPerProduct = 30f;
                    s.m_conversion.Add(Ore("CopperOre", "Copper"));
                    s.m_conversion.Add(Ore("TinOre", "Tin"));
                    s.m_addOreSwitch = Part(go, "add_ore");
                    // The wood switch is the one UsePoint picks when the words include `fuel`.
                    s.m_addWoodSwitch = Part(go, "add_fuel");
                    s.m_outputPoint = Point(go, "output", 1.5f);
                },
                "kiln" => go =>
                {
                    go.AddComponent<Piece>().m_name = "$piece_charcoalkiln";
                    Smelter s = go.AddComponent<Smelter>();
                    s.m_name = "$piece_charcoalkiln";
                    s.m_addOreTooltip = "$piece_smelter_add $item_wood";
                    s.m_maxOre = 25;
                    // The kiln gets no fuel item and no fuel switch, so `use KILN fuel` fails in
                    // UsePoint with "has no fuel switch".
                    s.m_maxFuel = 0;
                    s.m_secPerProduct = 15f;
                    s.m_spawnStack = true;
                    s.m_conversion.Add(Ore("Wood", "Coal"));
                    s.m_addOreSwitch = Part(go, "add_wood");
                    s.m_outputPoint = Point(go, "output", 1.5f);
                },
                "cooking" => go =>
                {
                    go.AddComponent<Piece>().m_name = "$piece_cookingstation";
                    CookingStation c = go.AddComponent<CookingStation>();
                    c.m_name = "$piece_cookingstation";
                    c.m_useFuel = true;
                    c.m_fuelItem = World.Item("Wood");
                    c.m_maxFuel = 10;
                    // Four slots named slot0 to slot3, at 0, 0.2, 0.4 and 0.6 along the station's
                    // forward axis.
                    c.m_slots = Enumerable.Range(0, 4).Select(i => Point(go, "slot" + i, 0.2f * i)).ToArray();
                    c.m_conversion.Add(new CookingStation.ItemConversion { m_from = World.Item("RawMeat"), m_to = World.Item("CookedMeat"), m_cookTime = 20f });
                    c.m_addFoodSwitch = Part(go, "add_food");
                    c.m_addFuelSwitch = Part(go, "add_fuel");
                },
                "fermenter" => go =>
                {
                    go.AddComponent<Piece>().m_name = "$piece_fermenter";
                    Fermenter f = go.AddComponent<Fermenter>();
                    f.m_name = "$piece_fermenter";
                    f.m_fermentationDuration = 60f;
                    // Mead asks for a stack size of 10, but World.Item applies that only when Mead
                    // is first made; a Mead that already exists keeps its own stack size.
                    f.m_conversion.Add(new Fermenter.ItemConversion { m_from = World.Item("MeadBase"), m_to = World.Item("Mead", 10), m_producedItems = 6 });
                    f.m_outputPoint = Point(go, "output", 1.5f);
                },
                "fire" => go =>
                {
                    go.AddComponent<Piece>().m_name = "$piece_firepit";
                    Fireplace f = go.AddComponent<Fireplace>();
                    f.m_name = "$piece_firepit";
                    f.m_fuelItem = World.Item("Wood");
                    f.m_maxFuel = 10f;
                    f.m_canTurnOff = true;
                },
                "shield" => go =>
                {
                    go.AddComponent<Piece>().m_name = "$piece_shieldgenerator";
                    ShieldGenerator g = go.AddComponent<ShieldGenerator>();
                    g.m_name = "$piece_shieldgenerator";
                    g.m_fuelItems.Add(World.Item("Resin"));
                    g.m_maxFuel = 10;
                    g.m_addFuelSwitch = Part(go, "add_fuel");
                },
                "turret" => go =>
                {
                    go.AddComponent<Piece>().m_name = "$piece_turret";
                    Turret t = go.AddComponent<Turret>();
                    t.m_name = "$piece_turret";
                    t.m_maxAmmo = 20;
                    // Bolts made here get stacks of 100 only if this is their first mention.
                    t.m_allowedAmmo.Add(new Turret.AmmoType { m_ammo = World.Item("Bolt", 100) });
                    t.m_allowedAmmo.Add(new Turret.AmmoType { m_ammo = World.Item("IronBolt", 100) });
                },
                _ => throw new HostError("no machine kind " + a[1] + " (smelter|kiln|cooking|fermenter|fire|shield|turret)"),
            };
            // Build makes the object as the builder's game and records it in Host.Named under
            // a[0]; the host then runs for Host.FrameTime so the new machine gets updates before
            // the next command.
            World.Build(a[0], Host.At(a, 2), by, parts);
            Host.Frames(Host.FrameTime);
        }

        /// <summary>What E is pressed on: the machine's switch (its fuel switch with `fuel`) or the machine.</summary>
        static GameObject UsePoint(string[] a)
        {
            // Machines with switches are pressed on a switch child. A Smelter, the kiln included,
            // picks its wood or ore switch; a cooking station picks its fuel or food switch; a
            // shield generator always gets its fuel switch, whatever the words say. Anything else
            // is pressed on directly. For example, `use kiln fuel` finds a Smelter whose wood
            // switch is null and throws.
            GameObject go = Host.Get(a[0]);
            bool fuel = a.Contains("fuel");
            Switch sw;
            if (go.GetComponent<Smelter>() is Smelter s) sw = fuel ? s.m_addWoodSwitch : s.m_addOreSwitch;
            else if (go.GetComponent<CookingStation>() is CookingStation c) sw = fuel ? c.m_addFuelSwitch : c.m_addFoodSwitch;
            else if (go.GetComponent<ShieldGenerator>() is ShieldGenerator g) sw = g.m_addFuelSwitch;
            else return go;
            return sw != null ? sw.gameObject : throw new HostError(a[0] + " has no " + (fuel ? "fuel " : "") + "switch");
        }

        /// <summary>`use NAME [fuel] [shift]`: the player looks at it and presses E (with Shift held).</summary>
        [Command("use")]
        static void Use(string[] a)
        {
            // The player looks at the use point by having m_hovering set to it, then E is pressed,
            // with Shift held when the words include `shift`.
            World.Me.m_hovering = UsePoint(a);
            Engine.PressKey(KeyCode.E, a.Contains("shift"));
            Host.Frames(Host.FrameTime);
        }

        /// <summary>`hover NAME [fuel]`: the hover text the game shows for it.</summary>
        [Command("hover")]
        static void Hover(string[] a)
        {
            // Uses the same target as `use`, so hovering a smelter shows its ore switch's text,
            // and with `fuel` its fuel switch's text.
            GameObject go = UsePoint(a);
            // The search covers the object and its parents and takes the first component that is a
            // Hoverable; finding none throws.
            Hoverable h = go.GetComponentsInParent<MonoBehaviour>().OfType<Hoverable>().FirstOrDefault()
                          ?? throw new HostError(a[0] + " shows no hover text");
            // Hover text with several lines is printed one Say per line, each indented by two
            // spaces.
            foreach (string line in h.GetHoverText().Split('\n'))
                Host.Say("  " + line);
        }

        /// <summary>`ground ITEM N at X Z [by PLAYER]`: a stack lying there (dropped by that player's game).</summary>
        [Command("ground")]
        static void Ground(string[] a)
        {
            if (a.Length < 5) throw new HostError("expected: ground ITEM N at X Z [by PLAYER]");
            ItemDrop prefab = World.Item(a[0]);
            int n = (int)Host.Num(a[1]);
            Vector3 at = Host.At(a, 2);
            // Unlike machine, leaving out `by` means no player: the drop then comes from this game
            // and is not marked as a player's drop.
            Player by = a.Length > 6 && a[5] == "by" ? Host.Get<Player>(a[6]) : null;
            long game = by != null ? World.OwnerOf(by) : ZNet.GetLocalUID();
            // A stack size of at least 1 keeps the loop below moving even for an item whose
            // maximum stack is 0.
            int max = Mathf.Max(1, prefab.m_itemData.m_shared.m_maxStackSize);
            // Every drop is made while running as that game, so the chosen player's game is the
            // one that drops it.
            ZNet.RunAs(game, () =>
            {
                // Splits N into full stacks: 120 Coal with a maximum of 50 gives drops of 50, 50
                // and 20. An N of 0 or less drops nothing.
                for (int left = n; left > 0; left -= max)
                {
                    ItemDrop drop = ItemDrop.DropItem(prefab.m_itemData, Mathf.Min(left, max), at, Quaternion.identity);
                    if (by != null) drop.OnPlayerDrop();
                    // The handle is the item name plus the shared counter, and it is registered in
                    // Host.Named so later commands can name the stack.
                    string handle = a[0] + "@" + ++_dropped;
                    Host.Named[handle] = drop.gameObject;
                    // Prints the stack the drop actually holds, not the amount asked for.
                    Host.Say($"  {handle}: {drop.m_itemData.m_stack} {a[0]} on the ground at ({at.x}, {at.z})" + (by != null ? ", dropped by " + a[6] : ""));
                }
            });
            Host.Frames(Host.FrameTime);
        }
    }
}
