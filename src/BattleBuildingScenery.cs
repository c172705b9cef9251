/*
 * Places a small fixed set of building models on the battle terrain for an assault, choosing them
 * from the terrain layout, the fortification, an amphibious landing and which side the player is
 * on. Create clears earlier reservations, makes a holder under the field and calls Place for each
 * building. Place drops the model onto the ground, measures it across all its renderers and asks
 * the terrain to reserve that area, keeping the building only when the reservation succeeds.
 */
using UnityEngine;

namespace RiverOfHistory
{
    /// <summary>
    /// Puts building models on the live battle field. Each placement is reserved on the terrain
    /// so troops stay clear of every structure; a building that cannot be reserved is removed.
    /// </summary>
    internal static class BattleBuildingScenery
    {
        internal static void Create(Transform field, TacticalTerrain terrain, ProvinceAssault assault)
        {
            terrain.ClearBuildings();
            var holder = new GameObject("Battlefield buildings").transform;
            holder.SetParent(field, false);
            // Flips every placement across the x axis when the player defends; the camp gear
            // always sits on the opposite x side from the other buildings. For example, an
            // attacking player on a River layout gets the camp gear at x = -(5 + 4.8) = -9.8.
            float side = assault.PlayerDefends ? -1f : 1f;
            float river = terrain.Style == TacticalTerrain.Layout.River ? 4.8f : 0f;
            string settlement = terrain.Style == TacticalTerrain.Layout.Mountain ? "Bld_Longhouse"
                : terrain.Style == TacticalTerrain.Layout.Forest ? "Bld_CottageB"
                : terrain.Style == TacticalTerrain.Layout.River ? "Bld_CottageA" : "Bld_Windmill";
            string campGear = assault.AmphibiousLanding ? "Bld_Cart" : "Bld_Tent";
            Place(holder, terrain, campGear, -side * (5f + river), -6.6f, -20f, 0.7f);
            // A fortified target gets a watchtower and wall instead of the settlement, well and
            // small tent, but the camp gear above is still placed.
            if (assault.Fortification.Active)
            {
                Place(holder, terrain, "Bld_Watchtower", side * (5f + river), -6.6f, 0f, 0.68f);
                Place(holder, terrain, "Bld_WallSection", side * (5f + river), 6.35f, 90f, 0.62f);
                return;
            }
            Place(holder, terrain, settlement, side * (4.6f + river), 6.5f, 158f, 0.68f);
            Place(holder, terrain, "Bld_Well", side * (6f + river), -6.8f, 0f, 0.78f);
            Place(holder, terrain, "Bld_TentSmall", -side * (6f + river), 6.6f, 30f, 0.72f);
        }

        private static void Place(Transform holder, TacticalTerrain terrain, string name,
            float x, float z, float yaw, float scale)
        {
            var source = BuildingModels.Battlefield(name);
            if (source == null) return;
            var placed = BuildingModels.Place(source, holder, terrain.OnGround(new Vector3(x, 0f, z)),
                Quaternion.Euler(0f, yaw, 0f), scale);
            var renderers = placed.GetComponentsInChildren<Renderer>();
            if (renderers.Length > 0)
            {
                var bounds = renderers[0].bounds;
                // One box is grown over every renderer so the reserved area covers the whole
                // model, not just its first part.
                for (int i = 1; i < renderers.Length; i++) bounds.Encapsulate(renderers[i].bounds);
                // Troops are never allowed onto the structure's actual ground footprint.
                if (terrain.ReserveBuilding(holder.InverseTransformPoint(bounds.min),
                    holder.InverseTransformPoint(bounds.max)))
                {
                    // The kept model is sunk slightly so its base sits into the ground.
                    placed.transform.localPosition -= Vector3.up * 0.06f;
                    return;
                }
            }
            // Reached when the model has no renderers or the terrain refuses the area; the object
            // is hidden at once because Destroy only takes effect at the end of the frame.
            placed.SetActive(false);
            Object.Destroy(placed);
        }
    }
}
