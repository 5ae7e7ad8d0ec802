// Stand-in for the game's hover and use interfaces and the pieces that answer them (no game on this
// machine): chairs, doors, fireplaces, crafting stations, and the effect area a fire gives off.
using System;
using UnityEngine;

public interface Hoverable
{
    string GetHoverText();
    string GetHoverName();
}

public interface Interactable
{
    /// True when the use did something.
    bool Interact(Humanoid user, bool hold, bool alt);
    bool UseItem(Humanoid user, ItemDrop.ItemData item);
}

internal static class GameText
{
    internal static string Localize(string s) { return Localization.instance.Localize(s); }
}

public class Chair : MonoBehaviour, Hoverable, Interactable
{
    public string m_name = "Chair";
    public float m_useDistance = 2f;
    public string m_attachAnimation = "attach_chair";
    public Vector3 m_detachOffset = new Vector3(0f, 0.5f, 0f);
    public bool m_inShip;
    /// Where the sitter is put.
    public Transform m_attachPoint;

    public string GetHoverText() { return GameText.Localize(m_name) + "\n[E] Sit"; }
    public string GetHoverName() { return GameText.Localize(m_name); }

    /// Puts the user on the attach point.
    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold || user == null || m_attachPoint == null) return false;
        user.transform.SetPositionAndRotation(m_attachPoint.position, m_attachPoint.rotation);
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) { return false; }
}

/// Open state in the ZDO int "state": 0 closed, 1 open forward, -1 open backward.
public class Door : MonoBehaviour, Hoverable, Interactable
{
    public string m_name = "door";

    public string GetHoverText()
    {
        ZDO zdo = ZNetView.LiveZdo(this);
        return GameText.Localize(m_name) + "\n[E] " + (zdo == null || zdo.GetInt("state", 0) == 0 ? "Open" : "Close");
    }

    public string GetHoverName() { return GameText.Localize(m_name); }

    /// Closed opens away from the user (-1 when the user stands behind the door's forward); open closes.
    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        ZDO zdo = ZNetView.LiveZdo(this);
        if (hold || zdo == null) return false;
        if (zdo.GetInt("state", 0) != 0)
        {
            zdo.Set("state", 0);
            return true;
        }
        bool behind = user != null && Vector3.Dot(user.transform.position - transform.position, transform.forward) < 0f;
        zdo.Set("state", behind ? -1 : 1);
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) { return false; }
}

/// Marks where a fire's smoke comes from.
public class SmokeSpawner : MonoBehaviour
{
}

/// Fuel lives in the ZDO float "fuel" (m_startFuel until first set); it burns while there is fuel.
public class Fireplace : MonoBehaviour, Hoverable, Interactable
{
    public string m_name = "Fire";
    public float m_startFuel = 3f;
    public float m_maxFuel = 10f;
    public GameObject m_enabledObject;
    public GameObject m_enabledObjectLow;
    public GameObject m_enabledObjectHigh;
    public SmokeSpawner m_smokeSpawner;

    public float GetFuel()
    {
        ZDO zdo = ZNetView.LiveZdo(this);
        return zdo != null ? zdo.GetFloat("fuel", m_startFuel) : 0f;
    }

    public bool IsBurning() { return GetFuel() > 0f; }

    public string GetHoverText()
    {
        return GameText.Localize(m_name) + " (" + Mathf.Ceil(GetFuel()).ToString("0") + "/" + m_maxFuel.ToString("0") + ")\n[E] Add fuel";
    }

    public string GetHoverName() { return GameText.Localize(m_name); }

    /// Adds one fuel when there is room for it.
    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        ZDO zdo = ZNetView.LiveZdo(this);
        if (hold || zdo == null) return false;
        float fuel = GetFuel();
        if (fuel + 1f > m_maxFuel) return false;
        zdo.Set("fuel", fuel + 1f);
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) { return false; }
}

public class CraftingStation : MonoBehaviour, Hoverable, Interactable
{
    public string m_name = "";
    public float m_useDistance = 2f;
    public bool m_craftRequireRoof = true;
    public bool m_craftRequireFire;
    public Transform m_roofCheckPoint;
    public Transform m_connectionPoint;
    public GameObject m_haveFireObject;
    public GameObject m_inUseObject;
    public GameObject m_areaMarker;
    public float m_discoverRange = 4f;

    public string GetHoverText() { return GameText.Localize(m_name) + "\n[E] Use"; }
    public string GetHoverName() { return GameText.Localize(m_name); }
    public float GetHoverOffset() { return 0.5f; }

    /// A burning Fireplace on this object or one of its parents.
    private bool HaveFire()
    {
        for (Transform t = transform; t != null; t = t.parent)
            foreach (Fireplace f in t.GetComponents<Fireplace>())
                if (f.IsBurning()) return true;
        return false;
    }

    /// Opens the station, unless it needs a fire and has none.
    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold) return false;
        if (m_craftRequireFire && !HaveFire()) return false;
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) { return false; }
}

/// A trigger volume that gives its surroundings a property (warmth, fire, ...).
public class EffectArea : MonoBehaviour
{
    [Flags]
    public enum Type { None = 0, Heat = 1, Fire = 2, PlayerBase = 4, Burning = 8, NoMonsters = 16, WarmCozyArea = 32 }

    public Type m_type = Type.None;
}
