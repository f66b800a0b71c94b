using System;
using System.IO;
using System.Reflection;
using UnityEngine;

namespace KerbalFrost.Example
{
    /// <summary>
    /// KSP's part before and during a flight: the game folder, the home body and the sun,
    /// a vessel built from parts on the launch site, the flight scene's start and its frames.
    /// </summary>
    public static class LaunchSite
    {
        // KSP's physics step.
        public const float FrameSeconds = 0.02f;

        /// <summary>The folder that holds GameData: the repository, found upward from the program.</summary>
        public static string FindRoot()
        {
            string dir = AppContext.BaseDirectory;
            while (!Directory.Exists(Path.Combine(dir, "GameData")))
            {
                dir = Path.GetDirectoryName(dir.TrimEnd(Path.DirectorySeparatorChar));
            }
            return dir;
        }

        /// <summary>The home body under the launch site, and a sun high over it.</summary>
        public static CelestialBody AddBodies()
        {
            CelestialBody home = AddBody("Kerbin", new Vector3(0f, -600000f, 0f));
            home.isHomeWorld = true;
            Planetarium.fetch = new Planetarium { Sun = AddBody("Sun", new Vector3(0f, 1e9f, 4e8f)) };
            return home;
        }

        public static CelestialBody AddBody(string name, Vector3 position)
        {
            GameObject go = new GameObject(name);
            go.transform.position = position;
            CelestialBody body = go.AddComponent<CelestialBody>();
            FlightGlobals.Bodies.Add(body);
            return body;
        }

        /// <summary>A vessel landed on the body; the first one added is the active vessel.</summary>
        public static Vessel AddVessel(string name, CelestialBody body)
        {
            Vessel v = new GameObject(name).AddComponent<Vessel>();
            v.vesselName = name;
            v.mainBody = body;
            v.situation = Vessel.Situations.LANDED;
            FlightGlobals.Vessels.Add(v);
            return v;
        }

        /// <summary>
        /// A part stacked on top of the vessel, with a cylinder model of the given size and,
        /// unless resource is null, that resource at amount of max.
        /// </summary>
        public static Part AddPart(Vessel v, string name, string title, float diameter, float height,
            string resource, double amount, double max)
        {
            float y = 0f;
            foreach (Part below in v.parts)
            {
                y += below.FindModelComponents<MeshFilter>()[0].sharedMesh.bounds.size.y;
            }
            GameObject go = new GameObject(name);
            go.transform.SetParent(v.transform, false);
            go.transform.localPosition = new Vector3(0f, y + height * 0.5f, 0f);
            Part p = go.AddComponent<Part>();
            p.partInfo = new AvailablePart { name = name, title = title };
            p.vessel = v;
            v.parts.Add(p);

            GameObject model = new GameObject("model");
            model.transform.SetParent(go.transform, false);
            GameObject body = new GameObject("body");
            body.transform.SetParent(model.transform, false);
            body.AddComponent<MeshFilter>().sharedMesh = Cylinder(diameter, height);
            body.AddComponent<MeshRenderer>();
            if (resource != null)
            {
                p.Resources.Add(new PartResource { resourceName = resource, amount = amount, maxAmount = max });
            }
            return p;
        }

        /// <summary>An open cylinder round the y axis, its ring vertices shared across the seam.</summary>
        public static Mesh Cylinder(float diameter, float height)
        {
            const int Sides = 24;
            Vector3[] verts = new Vector3[Sides * 2];
            Vector3[] normals = new Vector3[Sides * 2];
            int[] tris = new int[Sides * 6];
            for (int i = 0; i < Sides; i++)
            {
                double a = i * 2.0 * Math.PI / Sides;
                Vector3 dir = new Vector3((float)Math.Cos(a), 0f, (float)Math.Sin(a));
                verts[i] = dir * (diameter * 0.5f) + Vector3.down * (height * 0.5f);
                verts[i + Sides] = dir * (diameter * 0.5f) + Vector3.up * (height * 0.5f);
                normals[i] = dir;
                normals[i + Sides] = dir;
                int j = (i + 1) % Sides;
                int[] quad = { i, i + Sides, j, j, i + Sides, j + Sides };
                quad.CopyTo(tris, i * 6);
            }
            Mesh m = new Mesh { name = "cylinder" };
            m.vertices = verts;
            m.normals = normals;
            m.SetTriangles(tris, 0);
            m.RecalculateBounds();
            return m;
        }

        /// <summary>KSP loads the plug-ins in GameData, then starts the flight scene.</summary>
        public static void StartFlight()
        {
            Assembly.Load("KerbalFrost");
            HighLogic.LoadScene(GameScenes.FLIGHT);
        }

        public static void RunFrames(int count)
        {
            for (int i = 0; i < count; i++)
            {
                MonoBehaviour.RunFrame(FrameSeconds);
            }
        }
    }
}
