/*
 * The importer's own records: an item as read (Rec) with its axes and pins, the components, pins,
 * reads, scripts, declarations and PLC ports the behaviour is built from, the physics entries,
 * cams, chains, rails and pin points, and OMap, the ordered map the .sim3d keeps its order with.
 */
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace VALVINOR.MeltaVik.Editor
{
    public static partial class IphxImport
    {
        /// <summary>A map that keeps the order keys were first put in, as JObj does.</summary>
        internal class OMap<T> : List<KeyValuePair<string, T>>
        {
            public void Put(string k, T v)
            {
                int i = FindIndex(p => p.Key == k);
                if (i >= 0) this[i] = new KeyValuePair<string, T>(k, v); else Add(new KeyValuePair<string, T>(k, v));
            }
            public bool Has(string k) { return FindIndex(p => p.Key == k) >= 0; }
            public T Get(string k) { int i = FindIndex(p => p.Key == k); return i >= 0 ? this[i].Value : default(T); }
            public void Drop(string k) { RemoveAll(p => p.Key == k); }
        }

        /// <summary>One item of the cell as read: where it sits, how it moves, what it is.</summary>
        internal class Rec
        {
            public XElement Item;
            public List<string> Full = new List<string>();     // the names from the top
            public Rec Parent, Own;                            // Own: the "_shape" child of a hidden item
            public double[] Loc, World;                        // 16 values, column-major; World includes the z-up turn
            public AxisInfo Axis, VAxis;
            public string Serial, Shape, PrimAxis, Body;
            public bool Hidden, Template, InSource;
            public List<Rec> Kids = new List<Rec>();
            public string LName, Key;                          // set by NodeKeys
            public Dictionary<string, Pin> Pins = new Dictionary<string, Pin>();
            public string Leaf => Full.Count > 0 ? Full[Full.Count - 1] : "";
            public string Path => string.Join("/", Full);
        }

        /// <summary>A component of the .sim3d: its type, name, properties and inputs.</summary>
        internal class Comp
        {
            public string Type, Name, Group, VMax;
            public OMap<object> Props = new OMap<object>();    // string, bool, int, double or double[]
            public OMap<string> Inputs = new OMap<string>();   // a literal, "@Comp.Pin" or "@port:<id>"
        }

        /// <summary>A property of an item that scripts, connections and drives read or write.</summary>
        internal class Pin
        {
            public string T;                                   // bool, num, int, str
            public Comp WriteC; public string WriteK, WConv;   // where a write goes, and its conversion in a
            public Read Read;
            public Read[] Vec, PoseR, PoseW;
            public double[] PoseInit;
            public Comp EnableC; public string EnableK;
            public bool Drop, Set, NoWrite;
            public bool CanWrite => WriteC != null;
        }

        /// <summary>Where a pin's value is read: a component's output, and its conversion.</summary>
        internal class Read
        {
            public Comp C;
            public string Pin, Conv;
            public bool InScript;
        }

        internal class Script
        {
            public Rec Rec;
            public string Text, Body, Problem, CompName;
            public OMap<Decl> Decls = new OMap<Decl>();
            public bool IsControl;
            public Comp Comp;
        }

        internal class Decl
        {
            public string Kind, Arg, Type, Init, Src, Plc, FeedSym;
            public Script Feed;
        }

        /// <summary>A PLC signal of the model: toPlc or toModel.</summary>
        internal class Port
        {
            public string Id, Dir, Type, Label, From, ScriptSym;
            public Script Script;
        }

        internal class PhysicsEntry
        {
            public Rec R;
            public string Beh, Coll, Friction, Mass;           // fixed, kinematic, dynamic, inactive; box, hull, mesh, sphere, cylinder, none
            public bool Belt;
            public double[] BeltDir, BeltCenter;
            public double BeltSpeed;
        }

        internal class AxisInfo
        {
            public char Kind;                                  // t, r, v
            public int I;
            public double Scale, Off, Dl, Dh, D, Lo, Hi, Reset;
            public bool Limited;
            public CamInfo Cam;
            public string Drive;
            public Dictionary<string, string> Params { get; set; } = new Dictionary<string, string>();
        }

        internal class CamInfo
        {
            public string Repeat, Err;
            public double X0, Y0;
            public List<CamPiece> Pieces = new List<CamPiece>();
        }
        internal class CamPiece { public string Shape, DX, DY; public double Dx, Dy; }

        internal class ChainObj { public Rec R; public double At; public bool NoRot; }
        internal class ChainDef
        {
            public Rec Rec, CvRec;
            public XElement Mc, Cv;
            public List<ChainObj> Objs = new List<ChainObj>();
        }
        internal class Rail
        {
            public string Name, Attach;
            public bool Closed;
            public List<double[]> Points = new List<double[]>(), WPts = new List<double[]>();
        }
        internal class RailPiece
        {
            public Rec Rec;
            public string Name, Track;
            public bool Drive;
            public List<double[]> Pts = new List<double[]>(), Loc = new List<double[]>();
            public int Dir;
        }
        internal class PinDef { public string Name, Node; public double[] At, Axis; }
    }
}
