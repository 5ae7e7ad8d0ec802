using UnityEngine;

namespace TelneRex
{
    internal static partial class Seats
    {
        /// <summary>
        /// The collider's box in t's local space. False when the collider has no shape to
        /// measure (Dump.ColliderBox gives it a zero-size box).
        /// </summary>
        internal static bool LocalBounds(Collider col, Transform t, out Bounds lb)
        {
            var box = Dump.ColliderBox(col);
            lb = Dump.LocalBox(t, col.transform, box);
            return box.size != Vector3.zero;
        }
    }
}
