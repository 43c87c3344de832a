using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using Microsoft.DirectX;
using Planet.ALife;

namespace Planet.Tests
{
    /// <summary>
    /// Writes a life file field by field as lifPrimitives.LifeStreamOpen reads it: header, origin-life state
    /// (clsLife/clsSwim/clsInsect/clsLady), actions (clsAction.LifeOpen), the primitive tree (lifPrimitive.FileOpen
    /// plus each kind's own fields) ended by Int16 -1, and no embedded textures.
    /// </summary>
    internal sealed class LifeWriter
    {
        /// <summary>One primitive: the fields of lifPrimitive.FileOpen, then the kind's own fields.</summary>
        internal sealed class Prim
        {
            public lifPrimitive.Kind Kind = lifPrimitive.Kind.Texture;
            public short Key = 1, Parent, Level;
            public bool Mirror, Unit, Both, Reverse, Visible = true;
            public Color Diffuse = Color.White;
            public float Transparency;
            public Vector3 Center;
            public Vector3[][] Frames;                  // morph shapes, [0] the base shape
            public short[] MorphL = { 0 }, MorphR = { 0 };
            public bool Swim = true, FinSwim, Flutter;  // Swim models only
            public short[] Faces;                       // lifTexture: the triangles, the same at every level
            public Action<BinaryWriter> Extra;          // other kinds' own fields (lifSphere, lifFishFin, lifFishBody ...)
        }

        public clsALife.Kind Kind;
        public string Magic = "Copyright 2004 Toucan Corp. All rights reserved.";
        public float Version = 3.0f;
        public clsLife.LifeState State = new clsLife.LifeState();
        public clsSwim.SwimState Swim = new clsSwim.SwimState();
        public clsInsect.InsectState Insect = new clsInsect.InsectState();
        public clsLady.LadyState Lady = new clsLady.LadyState();
        public float[] LadyArg = new float[3];
        public byte[] LadyProgram = { (byte)Lib.ladyCmd.ENDD };    // compiled lady program (ladyInterpreter.Load)
        public string[] Actions = { "Stop" };
        public List<Prim> Prims;

        public LifeWriter(clsALife.Kind kind, params Prim[] prims)
        {
            Kind = kind;
            Prims = prims.ToList();
        }

        /// <summary>A texture-mesh primitive (lifTexture) of one shape.</summary>
        public static Prim Mesh(Vector3[] vertices, short[] faces, short key = 1, short parent = 0)
        {
            return new Prim { Key = key, Parent = parent, Frames = new[] { vertices }, Faces = faces };
        }

        public MemoryStream Stream()
        {
            var ms = new MemoryStream();
            Write(new BinaryWriter(ms));
            ms.Position = 0;
            return ms;
        }

        public string Save(string path)
        {
            File.WriteAllBytes(path, Stream().ToArray());
            return path;
        }

        public void Write(BinaryWriter w)
        {
            w.Write(Magic.ToCharArray());
            w.Write(Version);
            w.Write((short)-1);                         // texture count - 1: none
            w.Write(Color.Black.ToArgb());              // back colour
            w.Write(Color.White.ToArgb());              // light diffuse
            w.Write(0.2f);                              // light ambient
            Vec(w, new Vector3(0f, -1f, 0f));           // light direction
            w.Write((short)Kind);
            Vec(w, new Vector3(-0.5f, -0.5f, -0.5f));   // bounding box
            Vec(w, new Vector3(0.5f, 0.5f, 0.5f));

            State.LifeFileSave(w);
            switch (Kind)
            {
                case clsALife.Kind.Swim: Swim.LifeFileSave(w); break;
                case clsALife.Kind.Insect: Insect.LifeFileSave(w); break;
                case clsALife.Kind.Lady:
                    foreach (float a in LadyArg) w.Write(a);
                    Lady.LifeFileSave(w);
                    w.Write(LadyProgram);
                    break;
            }

            w.Write((short)Actions.Length);
            foreach (string name in Actions)
            {
                w.Write(name);
                w.Write(1f);                            // interval
                w.Write(true);                          // loop
                w.Write(true);                          // animation loop
                Vec(w, new Vector3(0f, 0.25f, 0f));     // top, bottom, front, rear, side, mouth
                Vec(w, new Vector3(0f, -0.25f, 0f));
                Vec(w, new Vector3(0.5f, 0f, 0f));
                Vec(w, new Vector3(-0.5f, 0f, 0f));
                Vec(w, new Vector3(0f, 0f, -0.25f));
                Vec(w, new Vector3());
                w.Write((short)clsAction.GetGroup(name));
            }

            foreach (Prim p in Prims) WritePrim(w, p);
            w.Write((short)-1);
            w.Flush();
        }

        private void WritePrim(BinaryWriter w, Prim p)
        {
            Vector3[] v0 = p.Frames[0];
            var min = new Vector3(v0.Min(v => v.X), v0.Min(v => v.Y), v0.Min(v => v.Z));
            var max = new Vector3(v0.Max(v => v.X), v0.Max(v => v.Y), v0.Max(v => v.Z));

            w.Write((short)p.Kind);
            w.Write(p.Level);
            Flags(w, p.Mirror, p.Unit, false, p.Both, p.Reverse, false);    // mirror, unit, unit edit, both, reverse, TexUse
            w.Write(p.Diffuse.ToArgb());
            w.Write(0.2f);                              // ambient
            w.Write(p.Transparency);
            w.Write(Color.Black.ToArgb());              // specular
            w.Write(0.2f);                              // shininess
            w.Write(Color.Black.ToArgb());              // emissive
            w.Write(p.Parent);
            w.Write(p.Key);
            Flags(w, p.Visible);
            Vec(w, p.Center);
            foreach (float f in new[] { 1f, 0f, 0f, 0f, 1f, 0f, 0f, 0f, 1f }) w.Write(f);     // rotation
            foreach (Vector3 axis in new[] { new Vector3(1, 0, 0), new Vector3(0, 1, 0), new Vector3(0, 0, 1) })
            {
                Vec(w, axis);
                w.Write(0f);                            // axis min, max: no turn
                w.Write(0f);
            }
            w.Write((short)-1);                         // texture suffix
            Flags(w, false, false, false, false, false);    // way Side, mode Normal, back, alpha, bump
            foreach (float f in new[] { 0f, 1f, 0f, 1f, 0f, 1f, 0f, 1f, 1f, 0f }) w.Write(f);   // UV part, UV back, x scale, angle
            foreach (float f in new[] { 0.5f, 0.5f, 0.5f, 0.5f, 1f, 1f }) w.Write(f);           // texture points, ratios
            Flags(w, false);                            // texture expand

            // lifAnimation.LifeOpen: morph shape numbers, then no keys for each action
            w.Write((short)p.MorphL.Length);
            foreach (short n in p.MorphL) w.Write(n);
            w.Write((short)p.MorphR.Length);
            foreach (short n in p.MorphR) w.Write(n);
            for (int i = 0; i < Actions.Length * 8; i++) w.Write((short)0);

            Vec(w, min);                                // bounding box
            Vec(w, max);
            Vec(w, min);                                // vertex range
            Vec(w, max);
            w.Write((short)p.Frames.Length);
            w.Write((short)v0.Length);
            foreach (Vector3[] frame in p.Frames)
            {
                w.Write(p.Level);
                Flags(w, false, false, false);          // texture UV, morph expand, morph data
                foreach (Vector3 v in frame) Vec(w, v);
            }
            if (Kind == clsALife.Kind.Swim) Flags(w, p.Swim, p.FinSwim, p.Flutter, false);

            if (p.Extra != null)
            {
                p.Extra(w);
            }
            else if (p.Faces != null)
            {
                for (int level = p.Level; level <= 4; level++)
                {
                    w.Write((short)v0.Length);
                    for (short i = 0; i < v0.Length; i++) w.Write(i);
                    w.Write((short)(p.Faces.Length / 3));
                    foreach (short f in p.Faces) w.Write(f);
                }
            }
        }

        private static void Flags(BinaryWriter w, params bool[] flags)
        {
            foreach (bool b in flags) w.Write((short)(b ? 1 : 0));
        }

        private static void Vec(BinaryWriter w, Vector3 v)
        {
            w.Write(v.X);
            w.Write(v.Y);
            w.Write(v.Z);
        }
    }
}
