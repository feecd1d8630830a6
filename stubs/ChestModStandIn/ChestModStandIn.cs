// Stand-in for the Easy Craft & Build from own chests mod (GUID com.modmaking.easycraftfromownchests): only the
// members the plug-in looks up by reflection (ChestResinCompatibility in WaterproofBrush.cs). Its cache finds the
// chests within 200 m of the local player; a transaction takes a resource from the player's inventory first, then
// from those chests, and what an uncommitted one took goes back when it finishes. Not the mod.
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using UnityEngine;

namespace EasyCraftAndBuildFromOwnChests
{
    [BepInPlugin("com.modmaking.easycraftfromownchests", "Easy Craft from own chests (stand-in)", "1.0.0")]
    public class EasyCraftPlugin : BaseUnityPlugin
    {
        private static EasyCraftPlugin _instance;
        public static CraftTransaction Current;
        public static ChestCache Cache = new ChestCache();

        public static bool Running { get { return _instance && _instance.isActiveAndEnabled; } }

        private void Awake() { _instance = this; Current = null; Cache = new ChestCache(); }
        private void Update() { Cache.Poll(false); }
        private void OnDestroy() { if (_instance == this) _instance = null; }

        /// <summary>Ends the current transaction; with restore, what an uncommitted one took is put back.</summary>
        public static Exception Finish(Exception error, bool restore)
        {
            CraftTransaction transaction = Current;
            Current = null;
            if (transaction != null && !transaction.Committed && restore) transaction.PutBack();
            return error;
        }

        internal static void Log(string text) { if (_instance) _instance.Logger.LogInfo("[easycraft] " + text); }
    }

    /// <summary>A container in reach; its contents are not known (Pending) until the poll after the one that found it.</summary>
    public class Chest
    {
        public Container Container;
        public bool Pending;
    }

    public class ChestCache
    {
        public const float Range = 200f;
        public List<Chest> Chests = new List<Chest>();
        private int _nextPoll;

        /// <summary>Rescans the containers near the local player every 30 frames, or now when forced.</summary>
        public void Poll(bool force)
        {
            if (!force && Time.frameCount < _nextPoll) return;
            _nextPoll = Time.frameCount + 30;
            Player player = Player.m_localPlayer;
            Container[] near = player ? UnityEngine.Object.FindObjectsByType<Container>(FindObjectsSortMode.None)
                .Where(c => Vector3.Distance(c.transform.position, player.transform.position) <= Range).ToArray() : new Container[0];
            Chests.RemoveAll(c => !near.Contains(c.Container));
            foreach (Chest chest in Chests) chest.Pending = false;
            foreach (Container container in near)
                if (!Chests.Any(c => c.Container == container)) Chests.Add(new Chest { Container = container, Pending = true });
        }

        internal IEnumerable<Container> Known { get { return Chests.Where(c => !c.Pending && c.Container).Select(c => c.Container); } }

        public int Count(string name, int quality, bool matchWorldLevel)
        {
            return Known.Sum(c => c.GetInventory().CountItems(name, quality, matchWorldLevel));
        }
    }

    public class ResourceKey
    {
        public readonly string Name;
        public readonly int Quality;
        public readonly bool MatchWorldLevel;
        public ResourceKey(string name, int quality, bool matchWorldLevel) { Name = name; Quality = quality; MatchWorldLevel = matchWorldLevel; }
    }

    public class CraftTransaction
    {
        public bool Committed;
        private readonly Player _player;
        private readonly Dictionary<string, int> _planned = new Dictionary<string, int>();
        private readonly List<Tuple<string, Inventory, ItemDrop.ItemData>> _taken = new List<Tuple<string, Inventory, ItemDrop.ItemData>>();
        private bool _acquired, _prepared;

        public CraftTransaction(Player player, Recipe recipe) { _player = player; }

        private int Available(string name, int quality, bool matchWorldLevel)
        {
            return (_player ? _player.GetInventory().CountItems(name, quality, matchWorldLevel) : 0) + EasyCraftPlugin.Cache.Count(name, quality, matchWorldLevel);
        }

        public void Plan(ResourceKey key, int amount)
        {
            if (Available(key.Name, key.Quality, key.MatchWorldLevel) < amount)
                throw new InvalidOperationException("Not enough " + key.Name + " in the inventory and chests");
            _planned[key.Name] = amount;
        }

        /// <summary>Only the current transaction may take.</summary>
        public void Acquire()
        {
            if (EasyCraftPlugin.Current != this) throw new InvalidOperationException("Not the current chest transaction");
            _acquired = true;
        }

        /// <summary>Takes from the given inventory first, then from the known chests.</summary>
        public void Remove(Inventory inventory, string name, int amount, int quality, bool matchWorldLevel)
        {
            if (!_acquired || !_planned.TryGetValue(name, out int planned) || amount > planned)
                throw new InvalidOperationException("Remove of " + name + " x" + amount + " was not planned and acquired");
            var sources = new List<Tuple<string, Inventory>> { Tuple.Create("inventory", inventory) };
            sources.AddRange(EasyCraftPlugin.Cache.Known.Select(c => Tuple.Create(c.name, c.GetInventory())));
            foreach (Tuple<string, Inventory> source in sources)
            {
                int take = Math.Min(amount, source.Item2.CountItems(name, quality, matchWorldLevel));
                if (take <= 0) continue;
                ItemDrop.ItemData item = source.Item2.GetAllItems().First(i => i.m_shared.m_name == name && (quality < 0 || i.m_quality == quality)).Clone();
                item.m_stack = take;
                source.Item2.RemoveItem(name, take, quality, matchWorldLevel);
                _taken.Add(Tuple.Create(source.Item1, source.Item2, item));
                _planned[name] -= take;
                amount -= take;
            }
            if (amount > 0) throw new InvalidOperationException(name + " x" + amount + " could not be taken");
        }

        public void PrepareCommit()
        {
            if (!_acquired || _planned.Values.Any(left => left > 0)) throw new InvalidOperationException("Not everything planned was taken");
            _prepared = true;
        }

        public void Commit()
        {
            if (!_prepared) throw new InvalidOperationException("Commit before PrepareCommit");
            Committed = true;
            EasyCraftPlugin.Log("took " + string.Join(", ", _taken.Select(t => t.Item3.m_shared.m_name + " x" + t.Item3.m_stack + " from " + t.Item1)));
        }

        internal void PutBack()
        {
            foreach (Tuple<string, Inventory, ItemDrop.ItemData> taken in _taken)
            {
                taken.Item2.AddItem(taken.Item3);
                EasyCraftPlugin.Log("put back " + taken.Item3.m_shared.m_name + " x" + taken.Item3.m_stack + " to " + taken.Item1);
            }
            _taken.Clear();
        }
    }
}
