// Stand-in for the game's ships (no game on this machine): the ship with its float box and tuning
// values, the rudder's controls and the boarding ladder. Nothing sails here.
using UnityEngine;

public class Ship : MonoBehaviour
{
    /// The box the water lifts.
    public BoxCollider m_floatCollider;
    public float m_waterLevelOffset = 0.2f;
    public float m_buoyancy = 1.2f;
    public float m_damping = 0.05f;
    public float m_sailForce = 0.1f;
    public float m_rudderForce = 0.5f;
    public float m_backwardForce = 0.4f;
    public bool m_canRow = true;
    public bool m_keepLevel;
}

public class ShipControlls : MonoBehaviour
{
    /// Where the helmsman stands.
    public Transform m_attachPoint;
    public string m_hoverText = "$ship_rudder";
}

public class Ladder : MonoBehaviour
{
    /// Where climbing the ladder puts the climber.
    public Transform m_targetPos;
    public string m_name = "$ship_ladder";
}
