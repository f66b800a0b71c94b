// A stand-in for Kerbal Space Program, which can't be had here. It holds only the members
// that KerbalFrost, the example and the tests call: vessels, parts and bodies as KSP keeps
// them, computed for real. The game itself is not rebuilt.
using System.Collections.Generic;
using UnityEngine;

public struct Vector3d
{
    public double x;
    public double y;
    public double z;

    public Vector3d(double x, double y, double z)
    {
        this.x = x;
        this.y = y;
        this.z = z;
    }

    public static Vector3d operator -(Vector3d a, Vector3d b)
    {
        return new Vector3d(a.x - b.x, a.y - b.y, a.z - b.z);
    }

    public static implicit operator Vector3(Vector3d v)
    {
        return new Vector3((float)v.x, (float)v.y, (float)v.z);
    }

    public static implicit operator Vector3d(Vector3 v)
    {
        return new Vector3d(v.x, v.y, v.z);
    }
}

public class CelestialBody : MonoBehaviour
{
    public bool isHomeWorld;

    public Vector3d position
    {
        get { return transform.position; }
    }
}

public class Planetarium
{
    public static Planetarium fetch;
    public CelestialBody Sun;
}

public static class FlightGlobals
{
    public static bool ready;

    public static Vessel ActiveVessel { get; internal set; }
    public static List<Vessel> Vessels { get; } = new List<Vessel>();
    public static List<CelestialBody> Bodies { get; } = new List<CelestialBody>();

    public static CelestialBody GetHomeBody()
    {
        return Bodies.Find(b => b.isHomeWorld);
    }

    // Up at a point: away from the body's centre.
    public static Vector3d getUpAxis(CelestialBody body, Vector3d position)
    {
        return ((Vector3)(position - body.position)).normalized;
    }

    // Without a body, up is taken from the body the active vessel is at.
    public static Vector3d getUpAxis(Vector3d position)
    {
        return getUpAxis(ActiveVessel != null ? ActiveVessel.mainBody : GetHomeBody(), position);
    }
}

public static class TimeWarp
{
    // The stand-in's frame loop runs one FixedUpdate a frame, so the physics step is the frame.
    public static float fixedDeltaTime
    {
        get { return Time.deltaTime; }
    }
}

public class Vessel : MonoBehaviour
{
    /// <summary>
    /// KSP's Situations also has SPLASHED, SUB_ORBITAL, ORBITING, ESCAPING and DOCKED, as flag
    /// values. This stub keeps three, numbered 0 to 2.
    /// </summary>
    public enum Situations
    {
        LANDED,
        PRELAUNCH,
        FLYING
    }

    public List<Part> parts = new List<Part>();
    public bool loaded;
    public Situations situation;
    public CelestialBody mainBody;
    public string vesselName;

    // Kept current: always the up of where the vessel stands now.
    public Vector3d upAxis
    {
        get { return FlightGlobals.getUpAxis(mainBody, transform.position); }
    }

    public List<T> FindPartModulesImplementing<T>() where T : class
    {
        List<T> found = new List<T>();
        foreach (Part p in parts)
        {
            found.AddRange(p.GetComponents<T>());
        }
        return found;
    }
}

public class AvailablePart
{
    public string name;
    public string title;
}

public class PartResource
{
    public string resourceName;
    public double amount;
    public double maxAmount;
}

public class PartResourceList
{
    private readonly List<PartResource> resources = new List<PartResource>();

    public int Count
    {
        get { return resources.Count; }
    }

    public PartResource this[int index]
    {
        get { return resources[index]; }
    }

    public void Add(PartResource resource)
    {
        resources.Add(resource);
    }
}

public class Part : MonoBehaviour
{
    public AvailablePart partInfo;
    public PartResourceList Resources = new PartResourceList();
    public Vessel vessel;

    // A part's meshes hang under its "model" child, hidden ones too.
    public List<T> FindModelComponents<T>() where T : Component
    {
        Transform model = transform.Find("model");
        return new List<T>(model == null ? new T[0] : model.GetComponentsInChildren<T>(true));
    }
}

public class PartModule : MonoBehaviour
{
}

public class ModuleEngines : PartModule
{
    public bool EngineIgnited;
    public float finalThrust;
    public float currentThrottle;
}

public abstract class VesselModule : MonoBehaviour
{
    protected Vessel vessel;

    private void Awake()
    {
        vessel = GetComponent<Vessel>();
    }

    private void Start()
    {
        OnStart();
    }

    protected virtual void OnStart()
    {
    }
}
