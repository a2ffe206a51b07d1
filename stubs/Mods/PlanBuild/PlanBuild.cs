// Stand-in for the PlanBuild mod, as far as the plug-in looks it up: a plan piece, the ghost of a
// build piece that is paid for from the user's inventory a bit at a time (what it holds so far is
// kept on its ZDO, one value per item).
using System.Collections.Generic;
using UnityEngine;

namespace PlanBuild.Plans
{
    public class PlanPiece : MonoBehaviour, Interactable
    {
        // The piece this plan stands for; its requirements are the plan's bill.
        public Piece originalPiece;
        public float m_holdRepeatInterval = 0.2f;
        public float m_lastUseTime;

        private ZNetView m_nview;

        private void Awake()
        {
            m_nview = GetComponent<ZNetView>();
        }

        // What the bill still lacks, by item name.
        public Dictionary<string, int> GetRemaining()
        {
            var left = new Dictionary<string, int>();
            foreach (Piece.Requirement r in originalPiece.m_resources)
            {
                string name = r.m_resItem.m_itemData.m_shared.m_name;
                int n = r.m_amount - m_nview.GetZDO().GetInt(name);
                if (n > 0) left[name] = n;
            }
            return left;
        }

        // A press gives one item of the first thing still lacking that the user holds; held, it gives
        // all it still lacks of everything the user holds, once per repeat interval.
        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            if (hold)
            {
                if (Time.time - m_lastUseTime < m_holdRepeatInterval) return false;
                m_lastUseTime = Time.time;
            }
            Inventory inv = user.GetInventory();
            bool added = false;
            foreach (KeyValuePair<string, int> need in GetRemaining())
            {
                int n = Mathf.Min(hold ? need.Value : 1, inv.CountItems(need.Key));
                if (n <= 0) continue;
                inv.RemoveItem(need.Key, n);
                m_nview.GetZDO().Set(need.Key, m_nview.GetZDO().GetInt(need.Key) + n);
                added = true;
                if (!hold) break;
            }
            return added;
        }

        public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
    }
}
