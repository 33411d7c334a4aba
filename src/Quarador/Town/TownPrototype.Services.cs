using System;
using UnityEngine;

namespace Quarador.Town
{
    public sealed partial class TownPrototype : MonoBehaviour
    {
        /// <summary>The profile the world server last sent for this character; ProgressionView reads its level, stats and skills.</summary>
        public TownProfile CharacterProfile => townProfile;

        /// <summary>The NPC of the current region with this role that stands closest to the player, or null.</summary>
        TownNpc FindLocalService(string role)
        {
            TownNpc best = null; float nearest = float.PositiveInfinity;
            foreach (TownNpc npc in currentRegion?.npcs ?? Array.Empty<TownNpc>())
            {
                if (npc.role != role) continue;
                float distance = Vector2.Distance(Cell, new Vector2(npc.x, npc.z));
                if (distance < nearest) { nearest = distance; best = npc; }
            }
            return best;
        }

        /// <summary>The player is still on the map the service was offered on, and its keeper still stands there.</summary>
        bool LocalServiceStillPresent(string mapId, TownNpc keeper) =>
            keeper != null && currentRegion != null && currentRegion.id == mapId && Array.Exists(currentRegion.npcs ?? Array.Empty<TownNpc>(), n => n.id == keeper.id);

        /// <summary>Walks beside the depot and opens the depot window bound to that depot, so it closes when the player walks away.</summary>
        void OpenDepotService(TownNpc npc)
        {
            if (npc == null) { ShowCastNotice("No depot in this area. Check the world map for explored settlements.", true); return; }
            string map = currentRegion?.id;
            ApproachInteraction(new Vector2Int(npc.x, npc.z), () => LocalServiceStillPresent(map, npc), () =>
            {
                containerSources["depot"] = NpcWindowSource(npc);
                OpenContainerWindow("depot");
            });
        }

        string LocalDepotCaption() => string.IsNullOrEmpty(currentRegion?.name) ? "Depot" : currentRegion.name + " Depot";

        void PopulateLocalDepot(TownNpc npc)
        {
            Card(npc.name, "Your stored items remain here between adventures. Store and withdraw in the depot window; banking and mail are handled at this counter.");
            Setting("Open depot storage", () => { CloseMmo(); OpenDepotService(npc); });
            Link("Bank · deposit and withdraw gold", "Bank");
            Link("Mail · send and claim", "Mail");
            AlphaRetryControl();
        }

        /// <summary>Residents without assignments, shop or depot: a greeting, their lessons if they train, and the temple binding if they keep one.</summary>
        void PopulateLocalNpcConversation(TownNpc npc)
        {
            string greeting = npc.role == "healer" ? "Rest and recover here. After a defeat you return to the sanctuary you have chosen."
                : npc.role == "trainer" || npc.role == "warden" ? "I teach the abilities of your class. Review the costs before you learn."
                : npc.role == "guard" ? "Keep to the roads and report trouble at the gates."
                : "Well met, traveller.";
            Card(npc.name, (npc.role ?? "resident").Replace('_', ' ').ToUpperInvariant() + " · " + (currentRegion?.name ?? "Quarador") + "\n" + greeting);
            if (CanGuideTrain(npc)) PopulateAlphaTraining();
            // The temple card carries its own retry control.
            if (Array.Exists(currentRegion?.temples ?? Array.Empty<TownTemple>(), t => t.npc_id == npc.id)) PopulateTempleService(npc);
            else AlphaRetryControl();
        }
    }
}
