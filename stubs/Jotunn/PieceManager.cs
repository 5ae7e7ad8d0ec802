// Stand-in for Jotunn's piece manager (no Jotunn on this machine): a singleton holding the custom
// pieces other mods registered, read by TelneRex through reflection.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Jotunn.Managers
{
    public class PieceManager
    {
        private static PieceManager s_instance;

        /// Created on first use.
        public static PieceManager Instance
        {
            get { return s_instance ?? (s_instance = new PieceManager()); }
        }

        // The registered pieces, in order (TelneRex finds them by reflection).
        private readonly List<Jotunn.Entities.CustomPiece> Pieces = new List<Jotunn.Entities.CustomPiece>();

        /// Registers a piece; false when it is null, has no prefab, or its prefab name is taken.
        public bool AddPiece(Jotunn.Entities.CustomPiece customPiece)
        {
            if (customPiece == null || customPiece.PiecePrefab == null) return false;
            foreach (var p in Pieces)
                if (p == customPiece || (p.PiecePrefab != null && p.PiecePrefab.name == customPiece.PiecePrefab.name)) return false;
            Pieces.Add(customPiece);
            return true;
        }
    }
}

namespace Jotunn.Entities
{
    /// A piece prefab and the mod that registered it.
    public class CustomPiece
    {
        public GameObject PiecePrefab { get; }
        public BepInEx.BepInPlugin SourceMod { get; }

        public CustomPiece(GameObject prefab, BepInEx.BepInPlugin sourceMod)
        {
            PiecePrefab = prefab ?? throw new ArgumentNullException(nameof(prefab));
            SourceMod = sourceMod;
        }
    }
}
