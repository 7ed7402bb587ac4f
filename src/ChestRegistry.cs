using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace ChestAPI
{
    /// <summary>
    /// Keeps a live snapshot of every container the server currently has loaded.
    ///
    /// Coverage model: a container ZDO only exists in the server's ZDOMan once the client
    /// has created it (i.e. a player is within the sector's load distance) OR once the
    /// server has persisted it to world.fwldata. ZDOMan is the authoritative list of every
    /// persisted ZDO - we scan it periodically to find chests far from any player. Snapshots
    /// built from persisted-only data are partial (privacy/permissions/owner display names
    /// that need a live Container component can't be populated), and flagged Loaded=false.
    /// Because the eviction path (ZDOMan.ReleaseZDOS) leaves the ZDO itself alive in
    /// persistent world state, we can decode its items payload directly from the ZDO.
    /// </summary>
    internal class ChestRegistry
    {
        /// <summary>
        /// Process-wide instance shared by the Harmony patches, the main-thread scan and the HTTP
        /// worker threads; all of them must see the same dictionary.
        /// </summary>
        public static readonly ChestRegistry Instance = new ChestRegistry();

        /// <summary>
        /// Keyed by the ZDO uid string, so a live snapshot and a persisted-world snapshot of the
        /// same container overwrite each other instead of duplicating. Concurrent because HTTP
        /// threads read while the main thread writes.
        /// </summary>
        private readonly ConcurrentDictionary<string, ChestDto> _chests = new ConcurrentDictionary<string, ChestDto>();

        // prefab name hash -> prefab GameObject, built once ZNetScene knows every prefab
        private readonly ConcurrentDictionary<int, GameObject> _containerPrefabs = new ConcurrentDictionary<int, GameObject>();

        /// <summary>
        /// Must run after ZNetScene has filled its prefab list; until then the index is empty and
        /// ScanPersistedWorld returns without doing anything.
        /// </summary>
        public void BuildContainerPrefabIndex(ZNetScene scene)
        {
            try
            {
                var prefabs = ReflectionHelpers.GetField<List<GameObject>>(scene, "m_prefabs");
                if (prefabs == null) return;

                foreach (GameObject go in prefabs)
                {
                    // Only prefabs carrying a Container count, so the scan ignores every other ZDO
                    // type.
                    if (go == null || go.GetComponent<Container>() == null) continue;
                    // Keyed by the stable name hash because that is the value ZDO.GetPrefab
                    // returns for comparison.
                    _containerPrefabs[go.name.GetStableHashCode()] = go;
                }

                Plugin.Log?.LogInfo($"[ChestAPI] Indexed {_containerPrefabs.Count} container prefab(s).");
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogWarning("[ChestAPI] Failed to build container prefab index: " + ex.Message);
            }
        }

        /// <summary>
        /// Walks every ZDO in the server's persisted world state and decodes any whose
        /// prefab is a known container. Runs on the main thread from the plugin's
        /// repeating unloaded-container scan.
        /// </summary>
        public void ScanPersistedWorld()
        {
            try
            {
                // An empty prefab index means ZNetScene has not woken yet; scanning then would
                // match nothing.
                if (ZDOMan.instance == null || _containerPrefabs.IsEmpty) return;

                var objectsById = ReflectionHelpers.GetField<IDictionary>(ZDOMan.instance, "m_objectsByID");
                if (objectsById == null) return;

                // Snapshot the values first: we iterate while BuildDtoFromZdo does field
                // reads that could theoretically trigger ZDO allocation (unlikely but
                // cheap insurance against InvalidOperationException).
                var zdos = objectsById.Values.OfType<ZDO>().ToList();
                int foundContainers = 0;
                int newlySeen = 0;
                var seenKeys = new HashSet<string>();

                foreach (ZDO zdo in zdos)
                {
                    // Non-container ZDOs are dropped here, before any decoding cost is paid.
                    if (!_containerPrefabs.TryGetValue(zdo.GetPrefab(), out GameObject prefabGo)) continue;

                    foundContainers++;

                    // Skip if we already have a fully-loaded snapshot; the Harmony patch owns that.
                    string key = zdo.m_uid.ToString();
                    seenKeys.Add(key);
                    // A loaded snapshot comes from the live Container and has privacy and owner
                    // detail this path cannot supply, so it must not be overwritten by a partial
                    // one.
                    if (_chests.TryGetValue(key, out ChestDto existing) && existing.Loaded)
                        continue;

                    ChestDto dto = BuildDtoFromZdo(zdo, prefabGo);
                    if (dto != null)
                    {
                        // A null result from a failed decode leaves any older unloaded snapshot in
                        // place rather than removing it.
                        _chests[key] = dto;
                        newlySeen++;
                    }
                }

                // A container whose ZDO is gone from the world was destroyed, so its snapshot goes too.
                foreach (string key in _chests.Keys)
                {
                    if (!seenKeys.Contains(key)) _chests.TryRemove(key, out _);
                }

                Plugin.Log?.LogInfo($"[ChestAPI] Persisted-world scan: {foundContainers} container ZDO(s) found, {newlySeen} unloaded snapshot(s) refreshed.");
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogWarning("[ChestAPI] Persisted-world scan failed: " + ex.Message);
            }
        }

        public void OnContainerLoaded(Container container)
        {
            try
            {
                ChestDto dto = BuildDto(container);
                // Also called from the Save postfix, so each save replaces the snapshot with fresh
                // contents.
                if (dto != null) _chests[dto.Id] = dto;
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogWarning("[ChestAPI] Failed to snapshot container: " + ex.Message);
            }
        }

        public void OnContainerUnloaded(Container container)
        {
            try
            {
                ZNetView nview = container.GetComponent<ZNetView>();
                ZDO zdo = nview != null && nview.IsValid() ? nview.GetZDO() : null;
                // Without a valid ZDO there is no uid key, so the snapshot cannot be found.
                if (zdo == null) return;

                string key = zdo.m_uid.ToString();
                // The snapshot is mutated in place, so HTTP readers holding the same object see
                // Loaded flip without a new entry.
                if (_chests.TryGetValue(key, out ChestDto dto))
                {
                    // Keep the snapshot (server persistence still knows about it), just clear the live flag.
                    dto.Loaded = false;
                }
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogWarning("[ChestAPI] Failed to mark container unloaded: " + ex.Message);
            }
        }

        /// <summary>
        /// Copies the values so callers can enumerate while the main thread keeps writing.
        /// </summary>
        public List<ChestDto> GetAll() => _chests.Values.ToList();

        public ChestDto GetById(string id) => _chests.TryGetValue(id, out ChestDto dto) ? dto : null;

        private ChestDto BuildDto(Container container)
        {
            ZNetView nview = container.GetComponent<ZNetView>();
            // An invalid view has no ZDO to supply the id, so nothing is recorded.
            if (nview == null || !nview.IsValid()) return null;

            ZDO zdo = nview.GetZDO();
            Inventory inventory = container.GetInventory();
            if (inventory == null) return null;

            var dto = new ChestDto
            {
                Id = zdo.m_uid.ToString(),
                PrefabName = nview.gameObject.name.Replace("(Clone)", string.Empty),
                Loaded = true,
                LastUpdatedUtc = DateTime.UtcNow,
                Width = inventory.GetWidth(),
                Height = inventory.GetHeight()
            };

            Vector3 pos = zdo.GetPosition();
            dto.Position = new Vec3Dto { X = pos.x, Y = pos.y, Z = pos.z };

            Vector3 euler = zdo.GetRotation().eulerAngles;
            dto.RotationEuler = new Vec3Dto { X = euler.x, Y = euler.y, Z = euler.z };

            dto.Biome = TryGetBiome(pos);
            dto.DisplayName = TryGetDisplayName(container);
            dto.Privacy = TryGetPrivacy(container);
            dto.Owner = TryGetOwner(container);

            List<ItemDrop.ItemData> items = inventory.GetAllItems();
            // Counts item entries, so a stack of any size occupies one slot.
            dto.UsedSlots = items.Count;

            foreach (ItemDrop.ItemData item in items)
            {
                dto.Items.Add(BuildItemDto(item));
            }

            return dto;
        }

        /// <summary>
        /// Fallback path for containers not currently loaded (outside server view sectors).
        /// Reconstructs an Inventory in memory from the ZDO's own serialized items payload and
        /// the prefab's width/height defaults: the ZDO is the server's authoritative
        /// representation of the container even when no live Unity object exists for it.
        /// </summary>
        private ChestDto BuildDtoFromZdo(ZDO zdo, GameObject prefab)
        {
            try
            {
                Container prefabContainer = prefab.GetComponent<Container>();
                int width = ReflectionHelpers.GetField<int>(prefabContainer, "m_width", 0);
                int height = ReflectionHelpers.GetField<int>(prefabContainer, "m_height", 0);
                // Used when the prefab field cannot be read or is zero, giving an 8 by 4 grid of
                // 32 slots.
                if (width <= 0) width = 8;
                if (height <= 0) height = 4;

                // A throwaway inventory used only to decode the payload; it is never attached to a
                // live object.
                Inventory inventory = new Inventory(prefab.name, null, width, height);

                // The game stores the payload as text, so it is read as a string.
                string itemsData = zdo.GetString("items", "");
                // A missing or empty payload leaves the inventory empty, producing a snapshot with
                // zero items rather than a failure.
                if (!string.IsNullOrEmpty(itemsData))
                {
                    inventory.Load(new ZPackage(itemsData));
                }

                var dto = new ChestDto
                {
                    Id = zdo.m_uid.ToString(),
                    PrefabName = prefab.name,
                    Loaded = false,
                    LastUpdatedUtc = DateTime.UtcNow,
                    Width = inventory.GetWidth(),
                    Height = inventory.GetHeight()
                };

                Vector3 pos = zdo.GetPosition();
                dto.Position = new Vec3Dto { X = pos.x, Y = pos.y, Z = pos.z };

                Vector3 euler = zdo.GetRotation().eulerAngles;
                dto.RotationEuler = new Vec3Dto { X = euler.x, Y = euler.y, Z = euler.z };

                dto.Biome = TryGetBiome(pos);
                // Display name is a localization key stored on the Piece component (already
                // loaded as part of the prefab), not per-instance state, so we can resolve
                // it without a live Container.
                dto.DisplayName = TryGetDisplayNameFromPrefab(prefab);
                // Privacy is read from the live Container, so it cannot be known here.
                dto.Privacy = "Unknown";
                dto.Owner = TryGetOwnerFromZdo(zdo);

                List<ItemDrop.ItemData> items = inventory.GetAllItems();
                dto.UsedSlots = items.Count;
                foreach (ItemDrop.ItemData item in items)
                {
                    dto.Items.Add(BuildItemDto(item));
                }

                return dto;
            }
            catch (Exception ex)
            {
                // Returning null lets the scan continue with the remaining ZDOs after one bad
                // payload.
                Plugin.Log?.LogWarning($"[ChestAPI] Failed to decode persisted container {zdo.m_uid}: {ex.Message}");
                return null;
            }
        }

        private string TryGetDisplayNameFromPrefab(GameObject prefab)
        {
            try
            {
                Piece piece = prefab.GetComponent<Piece>();
                string key = ReflectionHelpers.GetField<string>(piece, "m_name");
                return string.IsNullOrEmpty(key) ? null : ReflectionHelpers.TryLocalize(key);
            }
            catch { return null; }
        }

        private OwnerDto TryGetOwnerFromZdo(ZDO zdo)
        {
            try
            {
                // Zero is treated as no creator, so no owner is reported.
                long playerId = zdo.GetLong("creator", 0L);
                if (playerId == 0) return null;

                return new OwnerDto { PlayerId = playerId, PlayerName = TryResolvePlayerName(playerId) };
            }
            catch { return null; }
        }

        private ItemDto BuildItemDto(ItemDrop.ItemData item)
        {
            ItemDrop.ItemData.SharedData shared = item.m_shared;
            Vector2i gridPos = item.m_gridPos;

            // shared.m_name is stored as a localization key (e.g. "$item_cap_peltred")
            string displayName = null;
            try { displayName = ReflectionHelpers.TryLocalize(shared.m_name); }
            catch { displayName = shared.m_name; }

            return new ItemDto
            {
                PrefabName = item.m_dropPrefab != null ? item.m_dropPrefab.name : shared.m_name,
                NameKey = shared.m_name,
                DisplayName = displayName,
                Stack = item.m_stack,
                MaxStack = shared.m_maxStackSize,
                Durability = item.m_durability,
                Quality = item.m_quality,
                Variant = item.m_variant,
                Equipped = item.m_equipped,
                CrafterId = item.m_crafterID,
                CrafterName = item.m_crafterName,
                GridX = gridPos.x,
                GridY = gridPos.y
            };
        }

        private string TryGetDisplayName(Container container)
        {
            try
            {
                Piece piece = container.GetComponent<Piece>();
                string key = ReflectionHelpers.GetField<string>(piece, "m_name");
                return string.IsNullOrEmpty(key) ? null : ReflectionHelpers.TryLocalize(key);
            }
            catch { return null; }
        }

        /// <summary>
        /// Probes the container for the first member whose name mentions privacy and
        /// reports its value; boolean values map to "Private"/"Public".
        /// </summary>
        private string TryGetPrivacy(Container container)
        {
            // The returned value is a string, so a bool member arrives as "True" or "False" and is
            // mapped below; any other value passes through unchanged.
            string value = ReflectionHelpers.FindFirstMemberValueContaining(container, "privacy", "private");
            if (value == null) return "Unknown";

            if (bool.TryParse(value, out bool asBool))
                return asBool ? "Private" : "Public";

            return value;
        }

        private OwnerDto TryGetOwner(Container container)
        {
            try
            {
                Piece piece = container.GetComponent<Piece>();
                if (piece == null) return null;

                // A null result from the call counts as zero, meaning no owner.
                long owner = (long)(ReflectionHelpers.CallMethod(piece, "GetCreator") ?? 0L);
                if (owner == 0) return null;

                return new OwnerDto { PlayerId = owner, PlayerName = TryResolvePlayerName(owner) };
            }
            catch { return null; }
        }

        /// <summary>
        /// Best-effort lookup of a connected peer's display name from their uid.
        /// ZNet has no direct "uid -> name" accessor in this build, but its peer list does.
        /// </summary>
        private string TryResolvePlayerName(long playerId)
        {
            try
            {
                if (ZNet.instance == null) return null;

                var peers = ReflectionHelpers.GetField<IList>(ZNet.instance, "m_peers");
                if (peers == null) return null;

                foreach (object peer in peers)
                {
                    string name = ReflectionHelpers.GetField<string>(peer, "m_playerName");

                    long peerUid = ReflectionHelpers.GetField<long>(peer, "m_uid", 0L);
                    // A peer with a matching uid but an empty name is skipped, and the search
                    // continues.
                    if (peerUid == playerId && !string.IsNullOrEmpty(name)) return name;
                }
            }
            catch { /* never let a lookup failure nuke the snapshot */ }

            return null;
        }

        private string TryGetBiome(Vector3 pos)
        {
            try
            {
                // The world generator may not exist yet early in startup, giving a null biome.
                if (WorldGenerator.instance == null) return null;
                return WorldGenerator.instance.GetBiome(pos).ToString();
            }
            catch { return null; }
        }
    }
}
