using BepInEx.Configuration;
using UnityEngine;

namespace TelneRex
{
    // Stand-ins for parts of the larger mod that this source does not hold. Each has only the
    // members its callers use and does nothing: no setting is bound, the patch classes carry no
    // patch methods (SafePatch.Apply finds none and returns 0), and nothing is added to a piece.

    internal static class Ring
    {
        internal static void Bind(ConfigFile cfg) { }

        internal static string Register(GameObject piece, Meta meta) { return ""; }

        internal static class GhostPatch { }
    }

    internal static class HearthDiag
    {
        internal static class Register { }
    }

    internal static class Interior
    {
        internal static string Apply(GameObject go, Piece piece, Meta meta, string kind) { return ""; }

        internal static class Register { }
    }

    internal static class RackStorage
    {
        internal static class Destruction
        {
            internal static bool Ready;
        }
    }

    internal static class RackGate
    {
        internal static bool JoinCheckActive;

        internal static void Bind(ConfigFile cfg) { }

        internal static class Patches { }
    }

    internal static class Hang
    {
        internal static class GhostPatch { }
    }

    internal static class RpcGuard { }

    internal static class SpitFire { }

    internal static class RackSetup
    {
        internal static void Apply(GameObject piece, Meta meta, int tris) { }
    }
}
