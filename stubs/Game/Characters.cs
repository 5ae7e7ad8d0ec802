// Stand-in for the game's characters (no game on this machine): the class chain down to the player,
// and the local player with its eye (the camera's transform).
using UnityEngine;

public class Character : MonoBehaviour
{
}

public class Humanoid : Character
{
}

public class Player : Humanoid
{
    /// The player this process controls; set when it wakes.
    public static Player m_localPlayer;
    public Transform m_eye;

    private void Awake()
    {
        m_localPlayer = this;
    }

    private void OnDestroy()
    {
        if (m_localPlayer == this) m_localPlayer = null;
    }
}
