/*
 * Plain data shapes that the HTTP API serializes to JSON. ChestDto holds one container's snapshot
 * with its position, owner and item list, and ItemDto holds one inventory slot. The response
 * classes wrap lists, counts and errors. They are public-field classes whose only logic is the
 * computed PlayerPlaced.
 */
using System;
using System.Collections.Generic;

namespace ChestAPI
{
    public class Vec3Dto
    {
        public float X;
        public float Y;
        public float Z;
    }

    public class OwnerDto
    {
        public long PlayerId;
        public string PlayerName;
    }

    public class ItemDto
    {
        public string PrefabName;
        public string NameKey;
        public string DisplayName;
        public int Stack;
        public int MaxStack;
        public float Durability;
        public int Quality;
        public int Variant;
        public bool Equipped;
        public long CrafterId;
        public string CrafterName;
        public int GridX;
        public int GridY;
    }

    public class ChestDto
    {
        public string Id;
        public string PrefabName;
        public string DisplayName;
        public Vec3Dto Position;
        public Vec3Dto RotationEuler;
        public string Biome;
        public OwnerDto Owner;
        /// <summary>
        /// True when a creator id was found for the chest, that is when it has an Owner.
        /// </summary>
        public bool PlayerPlaced => Owner != null;
        public bool Loaded;
        public DateTime LastUpdatedUtc;
        public int Width;
        public int Height;
        public int UsedSlots;
        /// <summary>
        /// Starts as "Unknown". Live snapshots overwrite it with the probed value, and snapshots
        /// decoded from persisted data set "Unknown" again.
        /// </summary>
        public string Privacy = "Unknown";
        /// <summary>
        /// It is initialized so builders can Add to it directly. The list endpoint may send copies
        /// with this set to null when items are excluded.
        /// </summary>
        public List<ItemDto> Items = new List<ItemDto>();
    }

    public class ChestListResponse
    {
        public int Count;
        public DateTime GeneratedAtUtc;
        public List<ChestDto> Chests;
    }

    public class ItemCountResponse
    {
        public string PrefabName;
        public int TotalStack;
        public int ChestCount;
        public DateTime GeneratedAtUtc;
    }

    public class ErrorResponse
    {
        public string Error;
    }
}
