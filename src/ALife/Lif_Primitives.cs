/*
 * Loads a creature model from a binary stream and keeps the set of live instances ("lives") that
 * share it. It renders those lives, runs each one's script brain, saves and restores per-life
 * state, and exports a model as VRML. LifeStreamOpen must run before most other members, because
 * it builds the origin life, the primitive tree, the depth-sorted transparency lists and the
 * texture table that drawing, animation and export read. Add and DeleteLife keep colLife, the
 * AllLifeCount total on the owning clsALife and the per-life slots of every primitive in step.
 * EggFileOpen and EggFileSave read and write one fixed field order and must stay mirror images of
 * each other.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;

using System.Drawing;
using System.Drawing.Imaging;
using Microsoft.DirectX;
using Microsoft.DirectX.Direct3D;

namespace Planet.ALife {
    /// <summary>
    /// Model container: one primitive tree and texture table, plus any number of lives kept in
    /// colLife and ordered by life ID.
    /// </summary>
    public class lifPrimitives {
        /// <summary>
        /// One loaded texture slot. The flags are read from the model stream and may be lowered by
        /// LoadTexture when the device lacks a format or the image bytes are bad. Size is the size
        /// stored in the file, not the bitmap's measured size.
        /// </summary>
        public struct primTexture {
            public bool boolComposite;
            public bool boolTextureAlpha;
            public bool boolBump;
            public Microsoft.DirectX.Direct3D.Texture Texture;
            public Microsoft.DirectX.Direct3D.Texture Bump;
            public System.Drawing.Size Size;
        }

        /// <summary>
        /// Owning simulation. It supplies model IDs, keeps the global AllLifeCount and is passed to
        /// any script interpreter created here.
        /// </summary>
        private clsALife mALife;
        /// <summary>
        /// Core services used here: the data directory, the shader/effect with its device and
        /// texture formats, and the WPF interop mode.
        /// </summary>
        private clsCore mCore;

        /// <summary>
        /// FileName keeps the name as passed to LifeFileOpen; Name is that name without its
        /// extension.
        /// </summary>
        public string FileName;
        public string Name;
        public int ID;

        /// <summary>
        /// Background colour read from the model stream. It fills composited alpha textures and the
        /// VRML sky; the public BackColor property replaces it with the origin life's colour for
        /// Lady models.
        /// </summary>
        private Color mBackColor;
        public Color LightDiffuse;
        public float LightAmbient;
        public Vector3 LightDirection;
        public clsALife.Kind LifeKind;
        /// <summary>
        /// Bounding box as stored in the model stream. Swim models have 0.5 subtracted from both X
        /// values on load.
        /// </summary>
        public Vector3 BoundingBoxMin;
        public Vector3 BoundingBoxMax;

        //***********************************

        private lifPrimitive mRootPrimitive;
        /// <summary>
        /// Template life built from the model stream. New lives are constructed from it, and the
        /// Origin* properties and the state setters read or write it directly.
        /// </summary>
        private clsLife mOriginLife;

        public clsAction Action;

        /// <summary>
        /// Next life ID to hand out. NextLifeID increments it, DeleteLife lowers it when the newest
        /// ID is removed, IDRenum resets it, and EggFileOpen overwrites it.
        /// </summary>
        private int mLifeIDCount;

        //***********************************

        private primTexture[] mTextureList;
        /// <summary>
        /// Set by LifeStreamOpen when any primitive's material has nonzero transparency; callers
        /// can test it to choose DrawSorted over Draw.
        /// </summary>
        public bool boolTransparency;
        /// <summary>
        /// One transparent primitive, or one mirrored half of it, with the coordinate of its centre
        /// along one model axis. The three lists below are kept in descending PointKey order so
        /// DrawSorted can draw back to front by walking them one way or the other.
        /// </summary>
        private struct SortedPrimitive {
            public float PointKey;
            public lifPrimitive Prim;
            public lifPrimitive.DrawType DrawType;

            public SortedPrimitive(float PKey, lifPrimitive lifPrim, lifPrimitive.DrawType DType) {
                PointKey = PKey;
                Prim = lifPrim;
                DrawType = DType;
            }
        }
        /// <summary>
        /// Sorted by centre Z and used when the view is mostly along the model Z axis. Only this
        /// list's walk passes TransparencyBoth entries straight to DrawCheck.
        /// </summary>
        private List<SortedPrimitive> mSortedSide;
        /// <summary>
        /// Sorted by centre X and used when the view is mostly along the model X axis.
        /// </summary>
        private List<SortedPrimitive> mSortedFront;
        /// <summary>
        /// Sorted by centre Y and used when the view is mostly along the model Y axis.
        /// </summary>
        private List<SortedPrimitive> mSortedTop;

        /// <summary>
        /// Every loaded primitive keyed by its TreeKey. Children are attached to parents through
        /// this map, and the Lady and VRML members find primitives here by number.
        /// </summary>
        internal Dictionary<int, lifPrimitive> ColPrimitive = new Dictionary<int, lifPrimitive>();
        /// <summary>
        /// Live instances keyed by life ID. Positional accessors such as Life(index) and
        /// GetLifeIndex use its ascending-ID order, so a life's index moves when a smaller ID is
        /// added or removed.
        /// </summary>
        internal SortedList<int, clsLife> colLife = new SortedList<int, clsLife>();

        public int[] EcolayerCt = new int[3];

        /// <summary>
        /// The egy arrays hold two entries each, index 0 and 1; EggFileOpen and EggFileSave read
        /// and write both entries of every array in one interleaved loop.
        /// </summary>
        public int egyFoodChain;
        public int egyEatChain;
        public float[] egyAlignment = new float[] { 1f, 1f };
        public float[] egyCohesion = new float[] { 0.5f, 0.5f };
        public float[] egySeparation = new float[] { 1f, 1.5f };
        public float[] egyAvoidance = new float[] { 1f, 1f };
        public float[] egySensorDist = new float[] { 1.5f, 2.5f };
        public float[] egyViewTheta = new float[] { -0.5f, -0.5f };
        public float[] egyUnity = new float[2];
        public float[] egyEscape = new float[] { 1f, 1f };
        public float[] egyClimb = new float[2];
        public float egyRndSize;
        /// <summary>
        /// Four rows of two values; the egg methods read and write column 0 of all four rows before
        /// column 1.
        /// </summary>
        public float[,] CruiseTri = new float[,] {{-0.5f, 0.5f}, {1f, 1f}, {1.5f, 1.5f}, {2f, 2f}};
        public float[] CruiseSway = new float[] { 0.1f, 0.2f };
        public bool boolCullingAnimation;
        public bool boolClone;
        /// <summary>
        /// HabitatSea and HabitatLand hold four values each, HabitatBottom and HabitatAltitude two;
        /// all are read and written in index order.
        /// </summary>
        public float[] HabitatSea = new float[4];
        public float[] HabitatBottom = new float[2];
        public float[] HabitatLand = new float[4];
        public float[] HabitatAltitude = new float[2];

        /// <summary>
        /// When false, owlRun and owlOnMessage do nothing and NameToOwlMsg returns
        /// COMMAND_NOT_FOUND. EggFileOpen sets it and creates the interpreter when it is true.
        /// </summary>
        public bool owlEnable;
        /// <summary>
        /// Script interpreter, created on first use by owlName, owlProgram, owlLoad or EggFileOpen.
        /// Creating it through the property setters also initialises every current life's brain.
        /// </summary>
        private owlInterpreter mOwl;
        public int owlCompileErrorStart;
        public int owlCompileErrorLength;
        public string owlCompileException = "";

        //***********************************

        public clsALife ALife {
            get {
                return mALife;
            }
        }
        public Physical orgPhysical {
            get {
                return mOriginLife.CommonState.Physical;
            }
        }
        /// <summary>
        /// Write-only and applies only to the first life by ID order, so at least one life must
        /// exist when it is set.
        /// </summary>
        public float DrawLevel {
            set {
                Life(0).LODLevel = value;
            }
        }

        /// <summary>
        /// Returns "" when there is no interpreter or it has no name; otherwise the name joined to
        /// the core directory. The setter strips any directory first, so a full path round-trips to
        /// the short name.
        /// </summary>
        public string owlName {
            get {
                if (mOwl == null) {
                    return "";
                }
                if (mOwl.Name == "") {
                    return "";
                }

                return System.IO.Path.Combine(mCore.GetDirectoryName, mOwl.Name);
            }
            set {
                value = mCore.RemoveDirectory(value);

                // The first assignment creates the interpreter and initialises every existing
                // brain before the name is set.
                if (mOwl == null) {
                    mOwl = new owlInterpreter(mALife);
                    foreach (clsLife Life in colLife.Values) {
                        Life.brainInit();
                    }
                }
                mOwl.Name = value;
            }
        }

        public bool ProgramReaded {
            get {
                if (mOwl == null) {
                    return false;
                } else {
                    return mOwl.ProgramReaded;
                }
            }
        }

        /// <summary>
        /// Returns the library's default program text until an interpreter exists; assigning
        /// creates the interpreter and initialises all brains first.
        /// </summary>
        public string owlProgram {
            get {
                if (mOwl == null) {
                    return Planet.Lib.newOwlProgram;
                }
                return mOwl.Program;
            }
            set {
                if (mOwl == null) {
                    mOwl = new owlInterpreter(mALife);
                    foreach (clsLife Life in colLife.Values) {
                        Life.brainInit();
                    }
                }
                mOwl.Program = value;
            }
        }

        /// <summary>
        /// Reads a stored program into the interpreter, creating it when absent, and then
        /// re-initialises every life's brain. Unlike the setters, it reinitialises brains even when
        /// the interpreter already existed.
        /// </summary>
        public void owlLoad(System.IO.BinaryReader fr) {
            if (mOwl == null) {
                mOwl = new owlInterpreter(mALife);
            }
            mOwl.Load(fr);
            foreach (clsLife Life in colLife.Values) {
                Life.brainInit();
            }
        }
        /// <summary>
        /// Runs the script once for each life whose brain has no recorded exception. Only DebugLife
        /// writes into strDebug; every other life gets a throwaway string. A script may add or
        /// remove lives while the loop runs, so the loop walks colLife by position and re-finds its
        /// place by key after each run.
        /// </summary>
        public void owlRun(float StepTime, clsLife DebugLife, ref string strDebug) {
            if (owlEnable) {
                for (int Index = 0; Index < colLife.Keys.Count; Index++) {
                    int Key = colLife.Keys[Index];
                    clsLife Life = colLife[Key];
                    if (Life.Brain.Exception == 0) {
                        if (Life.Equals(DebugLife)) {
                            mOwl.Run(StepTime, Life.Brain, ref strDebug);
                        } else {
                            string Dummy = "";
                            mOwl.Run(StepTime, Life.Brain, ref Dummy);
                        }
                    }
                    // Re-find the current key, because lives inserted below it shift its index.
                    // Example: keys [2,5,9], at key 5 (Index 1), a run adds key 3 giving
                    // [2,3,5,9]; Index becomes 2 and the next pass handles key 9.
                    if (colLife.Keys.Contains(Key)) {
                        Index = colLife.Keys.IndexOf(Key);
                    } else {
                        // The current life removed itself: step back to just before the first
                        // larger key. Example: keys [2,5,9] at key 5; after removal [2,9], 9 is
                        // found at i = 1, Index becomes 0, and the loop's increment lands on 9.
                        // When no key is larger, Index is left as it was.
                        for (int i = 0; i < colLife.Keys.Count; i++) {
                            if (Key < colLife.Keys[i]) {
                                Index = i - 1;
                                break;
                            }
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Delivers one message to its receiving life only. The message is dropped if that ID is no
        /// longer in colLife or its brain has a recorded exception.
        /// </summary>
        internal void owlOnMessage(float StepTime, clsALife.MessageData msg, clsLife DebugLife, ref string strDebug) {
            if (owlEnable) {
                clsLife Life = LifeKey(msg.ReceiverLifeID);

                if (Life != null) {
                    if (Life.Brain.Exception == 0) {
                        if (Life.Equals(DebugLife)) {
                            mOwl.OnMessage(StepTime, msg, Life.Brain, ref strDebug);
                        } else {
                            string Dummy = "";
                            mOwl.OnMessage(StepTime, msg, Life.Brain, ref Dummy);
                        }
                    }
                }
            }
        }
        public Planet.Lib.owlMsg NameToOwlMsg(string Name) {
            if (owlEnable) {
                return mOwl.NameToOwlMsg(Name);
            } else {
                return Planet.Lib.owlMsg.COMMAND_NOT_FOUND;
            }
        }

        //Physical関連 

        internal int PortBodyVertexNum {
            get {
                return mRootPrimitive.PortBodyVertexNum;
            }
        }

        /// <summary>
        /// Packs the result as floats: (model ID, life ID, part ID). The part comes from the root
        /// primitive's search for the life's index. Returns (-1,-1,-1) when the search reports -1.
        /// </summary>
        internal Vector3 PortSearch(Vector3 vctWay, clsLife Life) {
            int PartsID = mRootPrimitive.PortSearchBody(vctWay, GetLifeIndex(Life), Life);
            if (PartsID != -1) {
                return new Vector3(ID, Life.ID, PartsID);
            } else {
                return new Vector3(-1, -1, -1);
            }
        }

        /// <summary>
        /// Both outputs come from the root primitive for the given part, at the life's current
        /// index in colLife.
        /// </summary>
        internal void GetPortBody(out Vector3 V0, out Vector3 N0, int PartsID, clsLife Life) {
            mRootPrimitive.GetPortBody(out V0, out N0, PartsID, GetLifeIndex(Life), Life);
        }

        //*******************************

        public bool OriginBoolFlock {
            get {
                return mOriginLife.boolFlock;
            }
            set {
                mOriginLife.boolFlock = value;
            }
        }
        public int OriginFlockID {
            get {
                return mOriginLife.FlockID;
            }
            set {
                mOriginLife.FlockID = value;
            }
        }
        public bool OriginSaveDetail {
            get {
                return mOriginLife.SaveDetail;
            }
            set {
                mOriginLife.SaveDetail = value;
            }
        }
        public Ecosphere OriginEcosphereGoing {
            get {
                return mOriginLife.EcosphereGoing;
            }
            set {
                mOriginLife.EcosphereGoing = value;
            }
        }
        public int OriginGear {
            get {
                return mOriginLife.SpeedGear;
            }
            set {
                mOriginLife.SpeedGear = value;
            }
        }
        public bool OriginObstacle {
            get {
                return mOriginLife.boolObstacle;
            }
            set {
                mOriginLife.boolObstacle = value;
            }
        }
        public bool OriginLife {
            get {
                return mOriginLife.boolLife;
            }
            set {
                mOriginLife.boolLife = value;
            }
        }
        public bool OriginAnimated {
            get {
                return mOriginLife.boolAnimated;
            }
            set {
                mOriginLife.boolAnimated = value;
            }
        }

        //*******************************
        public bool OriginBoolMain {
            get {
                return mOriginLife.BoolMain;
            }
            set {
                mOriginLife.BoolMain = value;
            }
        }
        public float OriginArg0 {
            get {
                return mOriginLife.Arg0;
            }
            set {
                mOriginLife.Arg0 = value;
            }
        }
        public float OriginArg1 {
            get {
                return mOriginLife.Arg1;
            }
            set {
                mOriginLife.Arg1 = value;
            }
        }
        public float OriginArg2 {
            get {
                return mOriginLife.Arg2;
            }
            set {
                mOriginLife.Arg2 = value;
            }
        }
        //******************************
        //******************************

        internal lifPrimitives(clsALife cmpLife, clsCore Core) {
            // The root is an empty plain primitive. Loaded primitives with parent key 0 hang under
            // it, and it drives tree-wide drawing, animation and disposal.
            mALife = cmpLife;
            mCore = Core;

            mRootPrimitive = new lifPlain(
              mCore.ALifeShader,
  this);
            // Model ID comes from the owning simulation and is used by PortSearch.
            ID = mALife.NextModelID();
        }

        //******************************
        //******************************

        internal int NextLifeID() {
            int lngCount;

            lngCount = mLifeIDCount;

            mLifeIDCount += 1;
            if (mLifeIDCount == Int32.MaxValue) {
                mLifeIDCount = 0;
            }

            return lngCount;
        }

        /// <summary>
        /// Lady models take the colour from the origin life; other kinds use the colour read from
        /// the model stream.
        /// </summary>
        public Color BackColor {
            get {
                if (LifeKind == Planet.ALife.clsALife.Kind.Lady) {
                    return ((clsLady)mOriginLife).BackColor;
                } else {
                    return mBackColor;
                }
            }
        }

        /// <summary>
        /// Creates a life of the class matching LifeKind from the origin template and registers it
        /// under its ID. A negative intLifeID keeps the ID the new life already has. SortedList.Add
        /// throws ArgumentException if that ID is already present. For every kind except Lady, each
        /// primitive then gets AddDim with the new count, so per-life slots grow with colLife.
        /// AllLifeCount is raised before construction.
        /// </summary>
        public clsLife Add(int intLifeID) {
            mALife.AllLifeCount += 1;

            clsLife Life;
            switch (LifeKind) {
                case clsALife.Kind.Simple:
                    Life = new clsLife(mCore, this, mOriginLife);
                    if (intLifeID >= 0) {
                        Life.ID = intLifeID;
                    }
                    colLife.Add(Life.ID, Life);
                    foreach (lifPrimitive Prim in ColPrimitive.Values) {
                        Prim.AddDim(LifeCount);
                    }
                    break;
                case clsALife.Kind.Swim:
                    Life = new clsSwim(mCore, this, (clsSwim)mOriginLife);
                    if (intLifeID >= 0) {
                        Life.ID = intLifeID;
                    }
                    colLife.Add(Life.ID, Life);
                    foreach (lifPrimitive Prim in ColPrimitive.Values) {
                        Prim.AddDim(LifeCount);
                    }
                    break;
                case clsALife.Kind.Lady:
                    Life = new clsLady(mCore, this, (clsLady)mOriginLife);
                    if (intLifeID >= 0) {
                        Life.ID = intLifeID;
                    }
                    colLife.Add(Life.ID, Life);
                    break;
                default:
                    // Any kind other than Simple, Swim or Lady is treated as an insect.
                    Life = new clsInsect(mCore, this, (clsInsect)mOriginLife);
                    if (intLifeID >= 0) {
                        Life.ID = intLifeID;
                    }
                    colLife.Add(Life.ID, Life);
                    foreach (lifPrimitive Prim in ColPrimitive.Values) {
                        Prim.AddDim(LifeCount);
                    }
                    break;
            }

            // Brains are only initialised when scripting is on; the owlName/owlProgram setters
            // initialise the rest later.
            if (owlEnable) {
                Life.brainInit();
            }

            return Life;
        }

        /// <summary>
        /// Index -1, as returned by GetLifeIndex for an unknown life, is ignored. Any other index
        /// deletes the whole life (PartsID -1).
        /// </summary>
        public void DeleteLife(int LifeIndex) {
            if (LifeIndex != -1) {
                DeleteLife(Life(LifeIndex), -1);
            }
        }

        /// <summary>
        /// A Lady model with a real part ID loses only that part, and the life stays registered.
        /// Otherwise the life is torn down, removed from colLife and taken off the global count.
        /// Primitive per-life slots are not shrunk here.
        /// </summary>
        internal void DeleteLife(clsLife cLife, int PartsID) {
            if (LifeKind == Planet.ALife.clsALife.Kind.Lady & PartsID != -1) {
                ((clsLady)cLife).DeleteParts(PartsID);
            } else {
                cLife.DeleteLife();
                // Give the newest ID back so the next NextLifeID reuses it. Example: counter 10,
                // deleting ID 9 leaves 9. Deleting any older ID leaves a gap that is not reused.
                if (cLife.ID + 1 == mLifeIDCount) {
                    mLifeIDCount--;
                }
                colLife.Remove(cLife.ID);
                mALife.AllLifeCount -= 1;
            }
        }

        /// <summary>
        /// Gives the lives consecutive IDs 0..n-1 in their current ascending order and rebuilds the
        /// map, because SortedList keys cannot be changed in place. Example: IDs 3, 7, 12 become 0,
        /// 1, 2 and the counter becomes 3. Anything holding old IDs, such as messages or PortSearch
        /// results, no longer matches.
        /// </summary>
        public void IDRenum() {
            SortedList<int, clsLife> sortLife = new SortedList<int, clsLife>();

            mLifeIDCount = 0;
            foreach (clsLife Life in colLife.Values) {
                Life.ID = mLifeIDCount;
                mLifeIDCount++;
                sortLife.Add(Life.ID, Life);
            }

            colLife = sortLife;
        }

        /// <summary>
        /// Positional access in ascending-ID order. The Swim and Lady variants cast, so they need a
        /// matching LifeKind.
        /// </summary>
        public clsLife Life(int LifeIndex) {
            return colLife.Values[LifeIndex];
        }
        public clsSwim LifeSwim(int LifeIndex) {
            return (clsSwim)colLife.Values[LifeIndex];
        }
        public clsLady LifeLady(int LifeIndex) {
            return (clsLady)colLife.Values[LifeIndex];
        }
        /// <summary>
        /// Lookup by ID; returns null instead of throwing when the ID is absent.
        /// </summary>
        public clsLife LifeKey(int LifeID) {
            if (colLife.ContainsKey(LifeID)) {
                return colLife[LifeID];
            } else {
                return null;
            }
        }
        public int LifeCount {
            get {
                return colLife.Count;
            }
        }
        /// <summary>
        /// Linear search by reference; -1 when the life is not in this model.
        /// </summary>
        public int GetLifeIndex(clsLife Life) {
            return colLife.Values.IndexOf(Life);
        }

        /// <summary>
        /// Setting writes the value to the template and then to every life, so later Adds inherit
        /// it as well.
        /// </summary>
        public clsLife.LifeState CommonState {
            get {
                return mOriginLife.CommonState;
            }
            set {
                mOriginLife.CommonState = value;
                foreach (clsLife Life in colLife.Values) {
                    Life.CommonState = value;
                }
            }
        }
        /// <summary>
        /// Valid only for Swim models: the getter and the loop cast the template and every life to
        /// clsSwim.
        /// </summary>
        public clsSwim.SwimState SwimState {
            get {
                return ((clsSwim)mOriginLife).State;
            }
            set {
                ((clsSwim)mOriginLife).State = value;
                foreach (clsSwim Life in colLife.Values) {
                    Life.State = value;
                }
            }
        }

        /// <summary>
        /// Write-only and valid only for Insect models for the same reason.
        /// </summary>
        public clsInsect.InsectState InsectState {
            set {
                ((clsInsect)mOriginLife).State = value;
                foreach (clsInsect Life in colLife.Values) {
                    Life.State = value;
                }
            }
        }

        //****************************

        public bool LifeFileOpen(string strFileName) {
            FileName = strFileName;
            Name = System.IO.Path.GetFileNameWithoutExtension(strFileName);
            strFileName = System.IO.Path.Combine(mCore.GetDirectoryName, strFileName);

            System.IO.FileStream fs = System.IO.File.Open(strFileName, System.IO.FileMode.Open,
                System.IO.FileAccess.Read);

            bool boolFileOpen = LifeStreamOpen(fs);

            fs.Close();

            return boolFileOpen;
        }

        /// <summary>
        /// Parses a model stream in a fixed order: header text, version, texture count, colours and
        /// light, life kind, bounding box, origin life, action data, primitive records up to a -1
        /// terminator, texture data, and finally the tree setup. Returns false on a header, version
        /// or texture-count mismatch and true after a full read. Primitive and transparency state
        /// is rebuilt from scratch for each call.
        /// </summary>
        public bool LifeStreamOpen(System.IO.Stream fs) {
            lifPrimitive lifPrim;
            float crtVersion;
            int Suffix;
            lifPrimitive.Kind Kind;
            // Header check: the first 48 characters must match chkStr position by position, except
            // that a digit is accepted at any position.
            char[] strCopyright = new char[49];
            char[] chkStr = new char[48] {'C', 'o', 'p', 'y', 'r', 'i', 'g', 'h', 't', ' ', 
                '9', '9', '9', '9', ' ', 'T', 'o', 'u', 'c', 'a', 'n', ' ', 'C', 'o', 'r', 
                'p', '.', ' ', 'A', 'l', 'l', ' ', 'r', 'i', 'g', 'h', 't', 's', ' ', 'r', 
                'e', 's', 'e', 'r', 'v', 'e', 'd', '.'};

            boolTransparency = false;

            // Drop primitives from any previous load, since keys are reused across files.
            ColPrimitive.Clear();

            System.IO.BinaryReader r = new System.IO.BinaryReader(fs);

            for (int i = (0); i <= (47); i++) {
                strCopyright[i] = r.ReadChar();
                if (strCopyright[i] != chkStr[i] && !Char.IsNumber(strCopyright[i])) {
                    fs.Close();
                    return false;
                }
            }

            crtVersion = r.ReadSingle();
            // Reject files newer than this assembly, comparing against major + minor/10 +
            // build/100. Example: assembly 1.2.3 gives 1.23, so a stored 1.24 fails and 1.23
            // passes.
            if (crtVersion > System.Convert.ToSingle(clsALife.gAssembly.GetName().Version.Major) +
              System.Convert.ToSingle(clsALife.gAssembly.GetName().Version.Minor) * 0.1 +
              System.Convert.ToSingle(clsALife.gAssembly.GetName().Version.Build) * 0.01) {
                return false;
            }

            // Highest texture index, so Suffix + 1 slots are made; -1 means no textures, and
            // anything below -1 fails the load.
            Suffix = r.ReadInt16();
            if (Suffix < -1) {
                return false;
            }

            if ((Suffix != -1)) {
                mTextureList = new primTexture[Suffix + 1];
            }

            mBackColor = Color.FromArgb(r.ReadInt32());
            LightDiffuse = Color.FromArgb(r.ReadInt32());
            LightAmbient = r.ReadSingle();
            LightDirection.X = r.ReadSingle();
            LightDirection.Y = r.ReadSingle();
            LightDirection.Z = r.ReadSingle();
            // The kind stored here decides which life class the origin and all later Adds use.
            LifeKind = (clsALife.Kind)(r.ReadInt16());
            BoundingBoxMin.X = r.ReadSingle();
            BoundingBoxMin.Y = r.ReadSingle();
            BoundingBoxMin.Z = r.ReadSingle();
            BoundingBoxMax.X = r.ReadSingle();
            BoundingBoxMax.Y = r.ReadSingle();
            BoundingBoxMax.Z = r.ReadSingle();

            switch (LifeKind) {
                case clsALife.Kind.Simple:
                    mOriginLife = new clsLife(mCore, r);
                    break;
                case clsALife.Kind.Swim:
                    mOriginLife = new clsSwim(mCore, r);
                    // Swim models have their box moved 0.5 along -X to match the swim body's
                    // placement.
                    BoundingBoxMax.X -= 0.5f;
                    BoundingBoxMin.X -= 0.5f;
                    break;
                case clsALife.Kind.Lady:
                    mOriginLife = new clsLady(mCore, r);
                    break;
                case clsALife.Kind.Insect:
                    mOriginLife = new clsInsect(mCore, r);
                    break;
            }

            // Action data follows the origin life in the stream, so the two must be read in this
            // order.
            Action = new clsAction();
            Action.LifeOpen(r);

            mSortedSide = new List<SortedPrimitive>();
            mSortedFront = new List<SortedPrimitive>();
            mSortedTop = new List<SortedPrimitive>();
            // Each record starts with a primitive kind; -1 ends the list. Unknown kinds are read
            // as texture primitives.
            while (true) {
                Kind = (lifPrimitive.Kind)(r.ReadInt16());
                if (Kind == (lifPrimitive.Kind)(-1)) {
                    break;
                }

                switch (Kind) {
                    case lifPrimitive.Kind.FishBody:
                        lifPrim = new lifFishBody(mCore.ALifeShader, this);
                        break;
                    case lifPrimitive.Kind.FishFin:
                        lifPrim = new lifFishFin(mCore.ALifeShader, this);
                        break;
                    case lifPrimitive.Kind.Sphere:
                        lifPrim = new lifSphere(mCore.ALifeShader, this);
                        break;
                    case lifPrimitive.Kind.Tube:
                        lifPrim = new lifTube(mCore.ALifeShader, this);
                        break;
                    case lifPrimitive.Kind.Leaf:
                        lifPrim = new lifLeaf(mCore.ALifeShader, this);
                        break;
                    default:
                        lifPrim = new lifTexture(mCore.ALifeShader, this);
                        break;
                }

                lifPrim.FileOpen(r);
                // Keys must be unique. A parent key other than 0 must belong to a record that came
                // earlier in the stream, or the ColPrimitive lookup below throws
                // KeyNotFoundException.
                ColPrimitive.Add(lifPrim.TreeKey, lifPrim);

                if ((lifPrim.TreeParent == 0)) {
                    mRootPrimitive.Add(lifPrim);
                } else {
                    ColPrimitive[lifPrim.TreeParent].Add(lifPrim);
                }

                // Only transparent primitives enter the sorted lists; opaque ones are drawn
                // through the tree by Draw and DrawChildren.
                if (lifPrim.PrimMat.Transparency != 0) {
                    boolTransparency = true;

                    SortedPrimitive SidePrim1 = new SortedPrimitive(lifPrim.CenterL.Z, lifPrim, lifPrimitive.DrawType.TransparencyLeft);
                    SortedPrimitive FrontPrim1 = new SortedPrimitive(lifPrim.CenterL.X, lifPrim, lifPrimitive.DrawType.TransparencyLeft);
                    SortedPrimitive TopPrim1 = new SortedPrimitive(lifPrim.CenterL.Y, lifPrim, lifPrimitive.DrawType.TransparencyLeft);
                    // The right-half entries start with a null primitive, which SortedListAdd
                    // ignores, so unmirrored primitives add one entry per list.
                    SortedPrimitive SidePrim2 = new SortedPrimitive(0f, null, lifPrimitive.DrawType.TransparencyRight);
                    SortedPrimitive FrontPrim2 = new SortedPrimitive(0f, null, lifPrimitive.DrawType.TransparencyRight);
                    SortedPrimitive TopPrim2 = new SortedPrimitive(0f, null, lifPrimitive.DrawType.TransparencyRight);
                    // A mirrored primitive whose two halves share a centre coordinate on an axis
                    // gets one TransparencyBoth entry for that axis; otherwise the right half
                    // becomes its own entry keyed on CenterR.
                    if (lifPrim.PrimMirror) {
                        if (lifPrim.CenterL.Z == lifPrim.CenterR.Z) {
                            SidePrim1.DrawType = lifPrimitive.DrawType.TransparencyBoth;
                        } else {
                            SidePrim2 = new SortedPrimitive(lifPrim.CenterR.Z, lifPrim, lifPrimitive.DrawType.TransparencyRight);
                        }
                        if (lifPrim.CenterL.X == lifPrim.CenterR.X) {
                            FrontPrim1.DrawType = lifPrimitive.DrawType.TransparencyBoth;
                        } else {
                            FrontPrim2 = new SortedPrimitive(lifPrim.CenterR.X, lifPrim, lifPrimitive.DrawType.TransparencyRight);
                        }
                        if (lifPrim.CenterL.Y == lifPrim.CenterR.Y) {
                            TopPrim1.DrawType = lifPrimitive.DrawType.TransparencyBoth;
                        } else {
                            TopPrim2 = new SortedPrimitive(lifPrim.CenterR.Y, lifPrim, lifPrimitive.DrawType.TransparencyRight);
                        }
                    }

                    SortedListAdd(mSortedSide, SidePrim1);
                    SortedListAdd(mSortedSide, SidePrim2);
                    SortedListAdd(mSortedFront, FrontPrim1);
                    SortedListAdd(mSortedFront, FrontPrim2);
                    SortedListAdd(mSortedTop, TopPrim1);
                    SortedListAdd(mSortedTop, TopPrim2);
                }
            }

            // Textures come after all primitive records. Suffix is the highest texture index, or
            // -1 to skip.
            LoadTexture(Suffix, fs, r);

            // Run only after every primitive is attached to its parent.
            mRootPrimitive.MakeChildren();

            return true;
        }

        /// <summary>
        /// Restores behaviour settings, template-life flags, optional script and every saved life,
        /// in exactly the order EggFileSave writes them. The stream must come from EggFileSave for
        /// a model with the same kind, and LifeStreamOpen must already have built the origin life.
        /// </summary>
        internal void EggFileOpen(System.IO.BinaryReader r) {
            for (int i = 0; i < 2; i++) {
                egyAlignment[i] = r.ReadSingle();
                egyCohesion[i] = r.ReadSingle();
                egySeparation[i] = r.ReadSingle();
                egyAvoidance[i] = r.ReadSingle();
                egySensorDist[i] = r.ReadSingle();
                egyViewTheta[i] = r.ReadSingle();       //Single;
                egyUnity[i] = r.ReadSingle();
                egyEscape[i] = r.ReadSingle();
                egyClimb[i] = r.ReadSingle();
            }
            for (int i = 0; i < 2; i++) {
                CruiseTri[0, i] = r.ReadSingle();
                CruiseTri[1, i] = r.ReadSingle();
                CruiseTri[2, i] = r.ReadSingle();
                CruiseTri[3, i] = r.ReadSingle();
                CruiseSway[i] = r.ReadSingle();
            }
            egyFoodChain = r.ReadInt32();
            egyEatChain = r.ReadInt32();
            egyRndSize = r.ReadSingle();     //Single;
            HabitatSea[0] = r.ReadSingle();
            HabitatSea[1] = r.ReadSingle();
            HabitatSea[2] = r.ReadSingle();
            HabitatSea[3] = r.ReadSingle();
            HabitatBottom[0] = r.ReadSingle();
            HabitatBottom[1] = r.ReadSingle();
            HabitatLand[0] = r.ReadSingle();
            HabitatLand[1] = r.ReadSingle();
            HabitatLand[2] = r.ReadSingle();
            HabitatLand[3] = r.ReadSingle();
            HabitatAltitude[0] = r.ReadSingle();
            HabitatAltitude[1] = r.ReadSingle();
            boolCullingAnimation = r.ReadBoolean();
            boolClone = r.ReadBoolean();
            mOriginLife.boolFlock = r.ReadBoolean();
            mOriginLife.FlockID = r.ReadInt32();
            mOriginLife.SaveDetail = r.ReadBoolean();
            mOriginLife.EcosphereGoing = (Ecosphere)r.ReadInt32();
            mOriginLife.SpeedGear = r.ReadInt32();
            mOriginLife.boolLife = r.ReadBoolean();
            mOriginLife.boolObstacle = r.ReadBoolean();
            mOriginLife.boolAnimated = r.ReadBoolean();
            mOriginLife.BoolMain = r.ReadBoolean();
            // Arg is read as one vector; it is the same value the OriginArg0..2 properties expose.
            mOriginLife.Arg = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
            owlEnable = r.ReadBoolean();
            if (owlEnable) {
                mOwl = new owlInterpreter(mALife);
                mOwl.EggFileOpen(r);
            }

            // Each saved life is re-added under its saved ID and then restored by position i. This
            // relies on the IDs arriving in ascending order, as EggFileSave writes them, so that
            // the newest life is at index i. Lives already present before the call would shift
            // those positions.
            int ColCount = r.ReadInt32();
            for (int i = 0; i < ColCount; i++) {
                int LifeKey = r.ReadInt32();
                Add(LifeKey);
                Life(i).EggFileOpen(r);
            }

            // The saved counter replaces whatever the Add calls left, so IDs freed before saving
            // stay free.
            mLifeIDCount = r.ReadInt32();
        }

        /// <summary>
        /// Writes the same fields in the same order EggFileOpen reads them; a change to one method
        /// must be made in the other too.
        /// </summary>
        internal void EggFileSave(System.IO.BinaryWriter w) {
            for (int i = 0; i < 2; i++) {
                w.Write(egyAlignment[i]);
                w.Write(egyCohesion[i]);
                w.Write(egySeparation[i]);
                w.Write(egyAvoidance[i]);
                w.Write(egySensorDist[i]);
                w.Write(egyViewTheta[i]);
                w.Write(egyUnity[i]);
                w.Write(egyEscape[i]);
                w.Write(egyClimb[i]);
            }
            for (int i = 0; i < 2; i++) {
                w.Write(CruiseTri[0, i]);
                w.Write(CruiseTri[1, i]);
                w.Write(CruiseTri[2, i]);
                w.Write(CruiseTri[3, i]);
                w.Write(CruiseSway[i]);
            }
            w.Write(egyFoodChain);
            w.Write(egyEatChain);
            w.Write(egyRndSize);     //Single;
            w.Write(HabitatSea[0]);
            w.Write(HabitatSea[1]);
            w.Write(HabitatSea[2]);
            w.Write(HabitatSea[3]);
            w.Write(HabitatBottom[0]);
            w.Write(HabitatBottom[1]);
            w.Write(HabitatLand[0]);
            w.Write(HabitatLand[1]);
            w.Write(HabitatLand[2]);
            w.Write(HabitatLand[3]);
            w.Write(HabitatAltitude[0]);
            w.Write(HabitatAltitude[1]);
            w.Write(boolCullingAnimation);
            w.Write(boolClone);
            w.Write(mOriginLife.boolFlock);
            w.Write(mOriginLife.FlockID);
            w.Write(mOriginLife.SaveDetail);
            w.Write((int)mOriginLife.EcosphereGoing);
            w.Write(mOriginLife.SpeedGear);
            w.Write(mOriginLife.boolLife);
            w.Write(mOriginLife.boolObstacle);
            w.Write(mOriginLife.boolAnimated);
            w.Write(mOriginLife.BoolMain);
            Lib.WriteVector3(w, mOriginLife.Arg);
            w.Write(owlEnable);
            if (owlEnable) { mOwl.EggFileSave(w); }

            // Lives go out in ascending ID order, the order EggFileOpen's positional restore
            // needs.
            w.Write(LifeCount);
            foreach (clsLife Life in colLife.Values) {
                w.Write(Life.ID);
                Life.EggFileSave(w);
            }

            w.Write(mLifeIDCount);
        }

        /// <summary>
        /// Keeps a list in descending PointKey order by inserting before the first element with a
        /// smaller key. Equal keys go after existing ones. Example: [5,3] plus 4 gives [5,4,3];
        /// plus another 3 appends it to give [5,4,3,3]. Entries with a null primitive are skipped,
        /// so DrawSorted never sees one.
        /// </summary>
        private void SortedListAdd(List<SortedPrimitive> SortedList, SortedPrimitive NewPrim) {
            if (NewPrim.Prim != null) {
                int i;
                for (i = 0; i < SortedList.Count; i++) {
                    if (SortedList[i].PointKey < NewPrim.PointKey) {
                        break;
                    }
                }
                SortedList.Insert(i, NewPrim);
            }
        }

        /// <summary>
        /// Releases primitive resources through the tree, then each texture and bump texture that
        /// exists, then each Lady life. Lives of other kinds are not disposed here.
        /// </summary>
        public void Dispose() {
            if ((mRootPrimitive != null)) {
                mRootPrimitive.DisposeChildren();
            }

            if ((mTextureList != null)) {
                for (int i = 0; i < mTextureList.Length; i++) {
                    if (mTextureList[i].Texture != null) {
                        mTextureList[i].Texture.Dispose();
                    }
                    if (mTextureList[i].Bump != null) {
                        mTextureList[i].Bump.Dispose();
                    }
                }
            }

            if (LifeKind == Planet.ALife.clsALife.Kind.Lady) {
                foreach (clsLady Life in colLife.Values) {
                    Life.Dispose();
                }
            }
        }

        /// <summary>
        /// Suffix -1 means "no texture" and returns false; any other value must be a valid texture
        /// index.
        /// </summary>
        public bool boolTextureAlpha(int Suffix) {
            if (Suffix == -1) {
                return false;
            } else {
                return mTextureList[Suffix].boolTextureAlpha;
            }
        }
        /// <summary>
        /// Reads texture data for texture indices 0..TexNum and builds device textures in four
        /// passes: read flags and images; flatten alpha images the device cannot hold onto the
        /// background colour; apply bump maps to the colour images; create textures. mTextureList
        /// must already have TexNum + 1 slots. A failure reading one slot clears that slot's flags
        /// and lets the others continue.
        /// </summary>
        private void LoadTexture(int TexNum, System.IO.Stream fs, System.IO.BinaryReader fr) {
            if (TexNum == -1) {
                return;
            }

            long TextureP;
            Color Col;
            RectangleF CompRect = new RectangleF(), SrcRect = new RectangleF();
            int Red, Gre, Blu;
            float Power, Plus;
            int Imagi, itmpComp, itmpTexTure;
            int wX, wY;
            Bitmap[] Bitmap = new Bitmap[TexNum + 1];
            Bitmap[] BitBump = new Bitmap[TexNum + 1];
            System.IO.MemoryStream MS;
            byte[] ImageBytes;
            bool[] boolTexAlpha2Comp = new bool[TexNum + 1];

            // Imagi and itmpComp are texture indices used by the composite step. The two
            // rectangles are fractions of image size that are scaled to pixels later. itmpComp is
            // reused as scratch in the bump pass.
            Imagi = System.Convert.ToInt32(fr.ReadInt16());
            itmpComp = System.Convert.ToInt32(fr.ReadInt16());
            CompRect.X = fr.ReadSingle();
            CompRect.Y = fr.ReadSingle();
            CompRect.Width = fr.ReadSingle();
            CompRect.Height = fr.ReadSingle();
            SrcRect.X = fr.ReadSingle();
            SrcRect.Y = fr.ReadSingle();
            SrcRect.Width = fr.ReadSingle();
            SrcRect.Height = fr.ReadSingle();

            int i;
            for (i = 0; i <= TexNum; i++) {
                mTextureList[i].boolComposite = System.Convert.ToBoolean(fr.ReadInt16());
                mTextureList[i].boolTextureAlpha = System.Convert.ToBoolean(fr.ReadInt16());
                mTextureList[i].boolBump = System.Convert.ToBoolean(fr.ReadInt16());
                mTextureList[i].Size.Width = (int)(fr.ReadInt16());
                mTextureList[i].Size.Height = (int)(fr.ReadInt16());

                // Without a device alpha format, an alpha texture is loaded as a composite instead
                // and marked for flattening onto the background.
                if ((mCore.ALifeShader.DXTextureAlphaFormat == Format.Unknown &
                          mTextureList[i].boolTextureAlpha)) {
                    mTextureList[i].boolComposite = true;
                    mTextureList[i].boolTextureAlpha = false;
                    boolTexAlpha2Comp[i] = true;
                }
                // Without a plain device texture format, composites are switched off.
                if ((mCore.ALifeShader.DXTextureFormat == Format.Unknown & mTextureList[i].boolComposite)) {
                    mTextureList[i].boolComposite = false;
                }

                if ((mTextureList[i].boolComposite | mTextureList[i].boolTextureAlpha)) {
                    try {
                        // The stored value is the stream offset where the image bytes end; the
                        // bytes from here to there are decoded as a bitmap. Example: position
                        // 1000, stored 5096, so 4096 bytes are read. Zero means no image and
                        // clears the flags. An offset outside [position, length] is raised as bad
                        // data and handled the same way.
                        TextureP = fr.ReadInt64();
                        if ((TextureP != 0)) {
                            if (TextureP < fs.Position || TextureP > fs.Length) {
                                throw new System.IO.InvalidDataException();
                            }
                            int intLen = (int)(TextureP - fs.Position);
                            ImageBytes = fr.ReadBytes(intLen);
                            MS = new System.IO.MemoryStream(ImageBytes);
                            Bitmap[i] = new System.Drawing.Bitmap(MS);
                        } else {
                            mTextureList[i].boolComposite = false;
                            mTextureList[i].boolTextureAlpha = false;
                        }
                    } catch {
                        System.Console.WriteLine("LoadTexture error");
                        mTextureList[i].boolComposite = false;
                        mTextureList[i].boolTextureAlpha = false;
                    }
                }

                // Bump images are stored with the same end-offset scheme, directly after the
                // colour image of the same slot.
                if ((mTextureList[i].boolBump)) {
                    try {
                        TextureP = fr.ReadInt64();
                        if ((TextureP != 0)) {
                            if (TextureP < fs.Position || TextureP > fs.Length) {
                                throw new System.IO.InvalidDataException();
                            }
                            int intLen = (int)(TextureP - fs.Position);
                            ImageBytes = fr.ReadBytes(intLen);
                            MS = new System.IO.MemoryStream(ImageBytes);
                            BitBump[i] = new System.Drawing.Bitmap(MS);
                        } else {
                            mTextureList[i].boolBump = false;
                        }
                    } catch {
                        System.Console.WriteLine("LoadTexture error");
                        mTextureList[i].boolBump = false;
                    }
                }
            }

            for (i = 0; i <= TexNum; i++) {
                // Builds a new bitmap the same size and pixel format, filled with the background
                // colour. When both indices are valid and loaded, it copies region CompRect of
                // image Imagi into region SrcRect scaled to image itmpComp. The original image is
                // then drawn on top at the origin. Example: CompRect.X 0.5 on a 256-wide Imagi
                // starts the copied region at pixel 128.
                if (boolTexAlpha2Comp[i] && Bitmap[i] != null) {
                    Bitmap Bitmap2 = new Bitmap(Bitmap[i].Width, Bitmap[i].Height, Bitmap[i].PixelFormat);
                    Graphics gr = Graphics.FromImage(Bitmap2);

                    gr.Clear(mBackColor);

                    if (itmpComp >= 0 && itmpComp <= TexNum && Imagi >= 0 && Imagi <= TexNum &&
                        Bitmap[itmpComp] != null && Bitmap[Imagi] != null) {
                        RectangleF cmpR = CompRect;
                        RectangleF srcR = SrcRect;
                        cmpR.X = CompRect.X * Bitmap[Imagi].Width;
                        cmpR.Y = CompRect.Y * Bitmap[Imagi].Height;
                        cmpR.Width = CompRect.Width * Bitmap[Imagi].Width;
                        cmpR.Height = CompRect.Height * Bitmap[Imagi].Height;
                        srcR.X = SrcRect.X * Bitmap[itmpComp].Width;
                        srcR.Y = SrcRect.Y * Bitmap[itmpComp].Height;
                        srcR.Width = SrcRect.Width * Bitmap[itmpComp].Width;
                        srcR.Height = SrcRect.Height * Bitmap[itmpComp].Height;
                        gr.DrawImage(Bitmap[Imagi], srcR, cmpR, GraphicsUnit.Pixel);
                    }

                    gr.DrawImage(Bitmap[i], new Point(0, 0));

                    Bitmap[i] = Bitmap2;
                }
            }

            // Embossing needs a bump map at least as large as the colour image and at least 2x2,
            // because each pixel compares bump(x,y) with bump(x-1,y-1), and row and column 0
            // borrow the pair at (1,1).
            for (i = 0; i <= TexNum; i++) {
                if ((mTextureList[i].boolBump) && Bitmap[i] != null && BitBump[i] != null &&
                    BitBump[i].Width >= System.Math.Max(Bitmap[i].Width, 2) &&
                    BitBump[i].Height >= System.Math.Max(Bitmap[i].Height, 2)) {
                    for (wX = 0; wX < Bitmap[i].Width; wX++) {
                        for (wY = 0; wY < Bitmap[i].Height; wY++) {
                            if (wX == 0) {
                                itmpComp = 1;
                            } else {
                                itmpComp = wX;
                            }

                            if (wY == 0) {
                                itmpTexTure = 1;
                            } else {
                                itmpTexTure = wY;
                            }

                            Col = BitBump[i].GetPixel(itmpComp, itmpTexTure);

                            // Red-channel difference of the two bump pixels, -255..255, scaled by
                            // 1/512 to about -0.5..0.5.
                            itmpComp = Col.R -
                                      System.Convert.ToInt32(BitBump[i].
                                                  GetPixel(itmpComp - 1, itmpTexTure - 1).R);
                            Power = (float)itmpComp / 512;
                            Col = Bitmap[i].GetPixel(wX, wY);

                            // Negative slopes darken by the factor 1 + Power. Example: difference
                            // -256 gives Power -0.5 and halves each channel.
                            if (Power <= 0f) {
                                Power += 1;
                                if (Power < 0f) { Power = 0; }
                                Red = System.Convert.ToInt32(Col.R * Power);
                                Gre = System.Convert.ToInt32(Col.G * Power);
                                Blu = System.Convert.ToInt32(Col.B * Power);
                            } else {
                                // Positive slopes brighten by scaling and adding an offset, then
                                // clamp at 255. Example: difference 100 gives Power 0.195, Plus
                                // 12.5, scale 1.146, so channel 100 becomes 127; alpha is kept.
                                Plus = Power * 64;

                                Power = Power * 191f / 255 + 1;

                                Red = System.Convert.ToInt32(Col.R * Power + Plus);
                                Gre = System.Convert.ToInt32(Col.G * Power + Plus);
                                Blu = System.Convert.ToInt32(Col.B * Power + Plus);
                                if (Red > 255) { Red = 255; }
                                if (Gre > 255) { Gre = 255; }
                                if (Blu > 255) { Blu = 255; }
                            }

                            Bitmap[i].SetPixel(wX, wY, Color.FromArgb(Col.A, Red, Gre, Blu));
                        }
                    }
                }
            }

            for (i = 0; i <= TexNum; i++) {
                try {
                    // In WPF interop mode the core builds the texture; otherwise a managed-pool
                    // texture with generated mipmaps is made from the bitmap. A failure is written
                    // to the console and leaves that slot's Texture unset.
                    if (mCore.WPFDx.boolExMode) {
                        mTextureList[i].Texture = mCore.WPFDx.TextureCreateEx(Bitmap[i]);
                    } else {
                        mTextureList[i].Texture = new Texture(mCore.ALifeShader.Device, Bitmap[i],
                                                        Microsoft.DirectX.Direct3D.Usage.AutoGenerateMipMap,
                                                        Microsoft.DirectX.Direct3D.Pool.Managed);
                    }
                } catch {
                    System.Console.WriteLine("LoadTexture error");
                }
            }
        }

        //*****************************

        public void SetTexture(ALifeEffect DX, int Suffix) {
            // Suffix -1 switches texturing off in the effect; any other value binds that slot's
            // texture.
            if (Suffix == -1) {
                DX.SetTextureUse(false);
            } else {
                DX.SetTextureUse(true);
                DX.SetSurfaceTexture(mTextureList[Suffix].Texture);
            }
        }

        /// <summary>
        /// Suffix -1 reports 256x256; otherwise the size stored in the model stream.
        /// </summary>
        public System.Drawing.Size TextureSize(int Suffix) {
            if (Suffix == -1) {
                return new Size(256, 256);
            } else {
                return mTextureList[Suffix].Size;
            }
        }

        public Matrix LocalFrame(clsLife Life, Matrix WorldMatrix) {
            // The life's frame is applied before the world matrix, in DirectX row-vector order.
            return Matrix.Multiply(Life.Frame, WorldMatrix);
        }

        internal void Draw(clsLife Life) {
            // Draws the whole tree for this life's index in normal mode, with no depth sorting.
            mRootPrimitive.DrawChildren(GetLifeIndex(Life), lifPrimitive.DrawType.Normal);
        }

        /// <summary>
        /// Draws only the transparent entries, back to front for this life. The eye direction is
        /// projected onto the world matrix's three model axes. X and Y are scaled by 0.7, so the
        /// Z-sorted list wins near ties. The axis with the largest absolute projection picks the
        /// list. Example: x 0.9 becomes 0.63, which loses to z 0.7, so the Z list is used. The sign
        /// of that projection picks the walk direction. Hidden primitives are skipped.
        /// </summary>
        internal void DrawSorted(clsLife Life, Vector3 EyeWay, Matrix mtxWorld) {
            int Index = GetLifeIndex(Life);
            float x = Vector3.Dot(EyeWay, new Vector3(mtxWorld.M11, mtxWorld.M12, mtxWorld.M13)) * 0.7f;
            float y = Vector3.Dot(EyeWay, new Vector3(mtxWorld.M21, mtxWorld.M22, mtxWorld.M23)) * 0.7f;
            float z = Vector3.Dot(EyeWay, new Vector3(mtxWorld.M31, mtxWorld.M32, mtxWorld.M33));
            int intSortAxis;
            if (System.Math.Abs(x) > System.Math.Abs(y)) {
                if (System.Math.Abs(x) > System.Math.Abs(z)) {
                    intSortAxis = 0;
                } else {
                    intSortAxis = 2;
                }
            } else {
                if (System.Math.Abs(y) > System.Math.Abs(z)) {
                    intSortAxis = 1;
                } else {
                    intSortAxis = 2;
                }
            }

            switch (intSortAxis) {
                case 0:
                    if (x > 0) {
                        for (int i = 0; i < mSortedFront.Count; i++) {
                            if (mSortedFront[i].Prim.TreeVisible) {
                                // A shared-centre mirrored primitive draws both halves here,
                                // ordering right before left when the Z projection is negative and
                                // left before right otherwise.
                                if (mSortedFront[i].DrawType == lifPrimitive.DrawType.TransparencyBoth) {
                                    if (z < 0) {
                                        mSortedFront[i].Prim.DrawCheck(Index, lifPrimitive.DrawType.TransparencyRight,
                                          mSortedFront[i].Prim.PrimMat);
                                        mSortedFront[i].Prim.DrawCheck(Index, lifPrimitive.DrawType.TransparencyLeft,
                                          mSortedFront[i].Prim.PrimMat);
                                    } else {
                                        mSortedFront[i].Prim.DrawCheck(Index, lifPrimitive.DrawType.TransparencyLeft,
                                          mSortedFront[i].Prim.PrimMat);
                                        mSortedFront[i].Prim.DrawCheck(Index, lifPrimitive.DrawType.TransparencyRight,
                                          mSortedFront[i].Prim.PrimMat);
                                    }
                                } else {
                                    mSortedFront[i].Prim.DrawCheck(Index, mSortedFront[i].DrawType, mSortedFront[i].Prim.PrimMat);
                                }
                            }
                        }
                    } else {
                        for (int i = mSortedFront.Count - 1; i >= 0; i--) {
                            if (mSortedFront[i].Prim.TreeVisible) {
                                if (mSortedFront[i].DrawType == lifPrimitive.DrawType.TransparencyBoth) {
                                    if (z < 0) {
                                        mSortedFront[i].Prim.DrawCheck(Index, lifPrimitive.DrawType.TransparencyRight,
                                          mSortedFront[i].Prim.PrimMat);
                                        mSortedFront[i].Prim.DrawCheck(Index, lifPrimitive.DrawType.TransparencyLeft,
                                          mSortedFront[i].Prim.PrimMat);
                                    } else {
                                        mSortedFront[i].Prim.DrawCheck(Index, lifPrimitive.DrawType.TransparencyLeft,
                                          mSortedFront[i].Prim.PrimMat);
                                        mSortedFront[i].Prim.DrawCheck(Index, lifPrimitive.DrawType.TransparencyRight,
                                          mSortedFront[i].Prim.PrimMat);
                                    }
                                } else {
                                    mSortedFront[i].Prim.DrawCheck(Index, mSortedFront[i].DrawType, mSortedFront[i].Prim.PrimMat);
                                }
                            }
                        }
                    }
                    break;
                case 1:
                    if (y > 0) {
                        for (int i = 0; i < mSortedTop.Count; i++) {
                            if (mSortedTop[i].Prim.TreeVisible) {
                                if (mSortedTop[i].DrawType == lifPrimitive.DrawType.TransparencyBoth) {
                                    if (z < 0) {
                                        mSortedTop[i].Prim.DrawCheck(Index, lifPrimitive.DrawType.TransparencyRight,
                                          mSortedTop[i].Prim.PrimMat);
                                        mSortedTop[i].Prim.DrawCheck(Index, lifPrimitive.DrawType.TransparencyLeft,
                                          mSortedTop[i].Prim.PrimMat);
                                    } else {
                                        mSortedTop[i].Prim.DrawCheck(Index, lifPrimitive.DrawType.TransparencyLeft,
                                          mSortedTop[i].Prim.PrimMat);
                                        mSortedTop[i].Prim.DrawCheck(Index, lifPrimitive.DrawType.TransparencyRight,
                                          mSortedTop[i].Prim.PrimMat);
                                    }
                                } else {
                                    mSortedTop[i].Prim.DrawCheck(Index, mSortedTop[i].DrawType, mSortedTop[i].Prim.PrimMat);
                                }
                            }
                        }
                    } else {
                        for (int i = mSortedTop.Count - 1; i >= 0; i--) {
                            if (mSortedTop[i].Prim.TreeVisible) {
                                if (mSortedTop[i].DrawType == lifPrimitive.DrawType.TransparencyBoth) {
                                    if (z < 0) {
                                        mSortedTop[i].Prim.DrawCheck(Index, lifPrimitive.DrawType.TransparencyRight,
                                          mSortedTop[i].Prim.PrimMat);
                                        mSortedTop[i].Prim.DrawCheck(Index, lifPrimitive.DrawType.TransparencyLeft,
                                          mSortedTop[i].Prim.PrimMat);
                                    } else {
                                        mSortedTop[i].Prim.DrawCheck(Index, lifPrimitive.DrawType.TransparencyLeft,
                                          mSortedTop[i].Prim.PrimMat);
                                        mSortedTop[i].Prim.DrawCheck(Index, lifPrimitive.DrawType.TransparencyRight,
                                          mSortedTop[i].Prim.PrimMat);
                                    }
                                } else {
                                    mSortedTop[i].Prim.DrawCheck(Index, mSortedTop[i].DrawType, mSortedTop[i].Prim.PrimMat);
                                }
                            }
                        }
                    }
                    break;
                case 2:
                    if (z > 0) {
                        for (int i = 0; i < mSortedSide.Count; i++) {
                            if (mSortedSide[i].Prim.TreeVisible) {
                                mSortedSide[i].Prim.DrawCheck(Index, mSortedSide[i].DrawType, mSortedSide[i].Prim.PrimMat);
                            }
                        }
                    } else {
                        for (int i = mSortedSide.Count - 1; i >= 0; i--) {
                            if (mSortedSide[i].Prim.TreeVisible) {
                                mSortedSide[i].Prim.DrawCheck(Index, mSortedSide[i].DrawType, mSortedSide[i].Prim.PrimMat);
                            }
                        }
                    }
                    break;
            }
        }

        /// <summary>
        /// Reads or writes per-life grab data for each life in ID order. Every life is cast to
        /// clsLady, so these are only for Lady models, and reads must follow the order of the
        /// saves.
        /// </summary>
        public void GrapOpen(System.IO.BinaryReader r) {
            foreach (clsLady Life in colLife.Values) {
                Life.GrapOpen(r);
            }
        }
        public void GrapSave(System.IO.BinaryWriter w) {
            foreach (clsLady Life in colLife.Values) {
                Life.GrapSave(w);
            }
        }

        /// <summary>
        /// Advances every life by the step time; primitive poses are updated separately through
        /// AnimationChildren.
        /// </summary>
        public void Animation(float StepTime) {
            foreach (clsLife pLife in colLife.Values) {
                pLife.FrameMove(StepTime);
            }
        }

        /// <summary>
        /// The Lady model, morph and VRML helpers below look up the primitive numbered by the
        /// command and forward to it; an unknown number throws KeyNotFoundException.
        /// </summary>
        public void LadyModelVertex(Planet.ALife.ladyGraphicsPanel.ModelCommand cmd,
          ladyGraphicsPanel.DrawCommand DrawCmd,
            float sngTime, int Level) {
            ColPrimitive[cmd.PrimNo].LadyModelVertex(cmd, DrawCmd, sngTime, Level);
        }
        internal void LadyModelVertexBend(ladyGraphicsPanel.ModelCommand cmd,
         ladyGraphicsPanel.DrawCommand DrawCmd,
          Quaternion QuatSt, Quaternion QuatEnd, Vector3 BScale, Vector3 LScale,
          float Tension, bool boolFoldOrder, SortedList<int, ladyFold> sortFold) {
            ColPrimitive[cmd.PrimNo].LadyModelVertexBend(cmd, DrawCmd,
              QuatSt, QuatEnd, BScale, LScale,
              Tension, boolFoldOrder, sortFold);
        }
        public void LadyDrawModel(ladyGraphicsPanel.ModelCommand cmd,
           ladyGraphicsPanel.DrawCommand DrawCmd,
            int Level, int cmdRev) {
            ColPrimitive[cmd.PrimNo].LadyDrawModel(cmd, DrawCmd, Level, cmdRev);
        }
        public void LadyMorphSize(ladyGraphicsPanel.MorphCommand cmd,
          float sngTime) {
            ColPrimitive[cmd.PrimNo].LadyMorphSize(cmd, sngTime);
        }

        public void LadyDrawMorph(Planet.ALife.ladyGraphicsPanel GPanel, int PrimNo,
            float MorphTime, float drawLevel, int cmdRev, Planet.Lib.PrimMaterial MonoMat) {
            // Morph drawing needs the Blend technique. Afterwards the weight technique is
            // restored: the WPF variant when WPF output is on without fog, otherwise the standard
            // one.
            mCore.ALifeShader.SetTechnique(ALifeEffect.Technique.Blend);

            ColPrimitive[PrimNo].LadyDrawMorph(GPanel,
                MorphTime, drawLevel, cmdRev, MonoMat);

            if (mCore.WPFDx.Enabled && !mCore.WPFDx.FogEnable) {
                mCore.ALifeShader.SetTechnique(ALifeEffect.Technique.WeightWPF);
            } else {
                mCore.ALifeShader.SetTechnique(ALifeEffect.Technique.Weight);
            }
        }

        public void LadyVRMLMorph(int PrimNo, float MorphTime, float drawLevel,
            int cmdRev, System.IO.StreamWriter sw, Lib.Perspective VRMLPerspective,
            bool VRMLNormal,
            float VRMLCreaseAngle, string VRMLTextureName, List<string> useSuffix, string VRMLTexKind) {
            ColPrimitive[PrimNo].LadyVRMLMorph(MorphTime, drawLevel, cmdRev, sw,
              VRMLPerspective, VRMLNormal, VRMLCreaseAngle, VRMLTextureName, useSuffix,
              VRMLTexKind);
        }

        public lifPrimitive Primitive(int PrimNo) {
            return ColPrimitive[PrimNo];
        }

        public Planet.Lib.PrimMaterial GetPrimMat(int PrimNo) {
            return ColPrimitive[PrimNo].PrimMat;
        }

        //************************

        public void AnimationChildren(clsLife Life) {
            // Lady models are skipped; their geometry goes through the Lady draw commands instead
            // of the primitive tree.
            if (LifeKind != Planet.ALife.clsALife.Kind.Lady) {
                mRootPrimitive.AnimationChildren(GetLifeIndex(Life), Life.LODLevel, Life);
            }
        }

        /// <summary>
        /// Poses one swimming life at a given phase: the 2D cycle uses the fractional part of
        /// sngCycle (1.25 gives 0.25), the position is reset, and the action clock is set. Then the
        /// primitive tree is re-animated for that life. Only for Swim models.
        /// </summary>
        public void Cycle(int LifeIndex, float sngCycle, float sngAnmTime, bool boolLeft) {
            LifeSwim(LifeIndex).Cycle2D(sngCycle, sngCycle % 1, boolLeft);
            LifeSwim(LifeIndex).PositionInit();
            LifeSwim(LifeIndex).ActionQue.CurrentTime = sngAnmTime;
            mRootPrimitive.AnimationChildren(LifeIndex, LifeSwim(LifeIndex).LODLevel,
              LifeSwim(LifeIndex));
        }

        /// <summary>
        /// Applies to the first life by ID only, which must exist.
        /// </summary>
        public void Animation2D(float StepTime, string AnimKind) {
            Life(0).Animation2D(StepTime, AnimKind);
            mRootPrimitive.AnimationChildren(0, Life(0).LODLevel, Life(0));
        }

        /// <summary>
        /// Writes the model as a VRML 2.0 file: header comments, optional viewpoints, background
        /// and light, then geometry. For Swim models in Swim mode it also writes a looping timer
        /// and coordinate (and optional normal) interpolators for three sampled phases. XZY
        /// perspective maps model Y/Z onto the file's axes differently from the default. Lady
        /// models get no geometry from this method.
        /// </summary>
        public void VRMLSave(int LifeIndex, string RegisteredUser, string strFileName, clsALife.SaveMode VRMLSaveMode,
            bool VRMLView, float VRMLz, Lib.Perspective VRMLPerspective,
          bool VRMLBack, bool VRMLLight, bool VRMLNormal,
            float VRMLCreaseAngle, string VRMLTextureName, List<string> useSuffix, string VRMLTexKind) {
            System.IO.StreamWriter sw = System.IO.File.CreateText(strFileName);

            sw.WriteLine("#VRML V2.0 utf8");
            sw.WriteLine("# Copyright 2004 Sample Works. All rights reserved.");
            sw.WriteLine("# http://www.sample-works.example/");
            // Adds a comment with the current date and the given user name.
            sw.WriteLine("# {0} {1}", System.DateTime.Now.ToString("yyyy/MM/dd"), RegisteredUser);

            float VRMLViewPoint;
            if ((VRMLView)) {
                // Viewpoint distance scales with VRMLz; for example 200 gives 5.
                VRMLViewPoint = VRMLz / 40;
                if (LifeKind == Planet.ALife.clsALife.Kind.Swim & VRMLSaveMode == clsALife.SaveMode.Swim) {
                    if (VRMLPerspective == Lib.Perspective.XZY) {
                        sw.WriteLine("Viewpoint {");
                        sw.WriteLine(" description \"Sidelong\"");
                        sw.WriteLine(" position {0:G7} {1:G7} {2:G7}",
                            -0.342 * VRMLViewPoint, -0.916 * VRMLViewPoint, 0.211 * VRMLViewPoint);
                        sw.WriteLine(" orientation 0.6150847 -0.1168871 -0.1168864 1.380967");
                        sw.WriteLine("}");
                        sw.WriteLine("Viewpoint {");
                        sw.WriteLine(" description \"Side\"");
                        sw.WriteLine(" orientation 1 0 0 1.57079");
                        sw.WriteLine(" position 0 {0:G7} 0", -VRMLViewPoint);
                        sw.WriteLine("}");
                        sw.WriteLine("Viewpoint {");
                        sw.WriteLine(" description \"Up\"");
                        sw.WriteLine(" position 0 0 {0:G7}", VRMLViewPoint);
                        sw.WriteLine("}");
                        sw.WriteLine("Viewpoint {");
                        sw.WriteLine(" description \"Down\"");
                        sw.WriteLine(" position 0 0 {0:G7}", -VRMLViewPoint);
                        sw.WriteLine(" orientation 1 0 0 3.14159");
                        sw.WriteLine("}");
                        sw.WriteLine("Viewpoint {");
                        sw.WriteLine(" description \"Front\"");
                        sw.WriteLine(" position {0:G7} 0 0", -VRMLViewPoint);
                        sw.WriteLine(" orientation 0.5 -0.5 -0.5 2.094388");
                        sw.WriteLine("}");
                        sw.WriteLine("Viewpoint {");
                        sw.WriteLine(" description \"Back\"");
                        sw.WriteLine(" position {0:G7} 0 0", VRMLViewPoint);
                        sw.WriteLine(" orientation 0.5 0.5 0.5 2.094388");
                        sw.WriteLine("}");
                    } else {
                        sw.WriteLine("Viewpoint {");
                        sw.WriteLine(" description \"Sidelong\"");
                        sw.WriteLine(" position {0:G7} {1:G7} {2:G7}",
                          0.342 * VRMLViewPoint, 0.211 * VRMLViewPoint, -0.916 * VRMLViewPoint);
                        sw.WriteLine(" orientation 0 0.9800665 0.1102019 2.809463");
                        sw.WriteLine("}");
                        sw.WriteLine("Viewpoint {");
                        sw.WriteLine(" description \"Side\"");
                        sw.WriteLine(" position 0 0 {0:G7}", -VRMLViewPoint);
                        sw.WriteLine(" orientation 0 1 0 3.14159");
                        sw.WriteLine("}");
                        sw.WriteLine("Viewpoint {");
                        sw.WriteLine(" description \"Up\"");
                        sw.WriteLine(" position 0 {0:G7} 0", VRMLViewPoint);
                        sw.WriteLine(" orientation 0 0.7071066 0.7071066 3.141592");
                        sw.WriteLine("}");
                        sw.WriteLine("Viewpoint {");
                        sw.WriteLine(" description \"Down\"");
                        sw.WriteLine(" position 0 {0:G7} 0", -VRMLViewPoint);
                        sw.WriteLine(" orientation 0 -0.7071066 0.7071066 3.141592");
                        sw.WriteLine("}");
                        sw.WriteLine("Viewpoint {");
                        sw.WriteLine(" description \"Front\"");
                        sw.WriteLine(" position {0:G7} 0 0", VRMLViewPoint);
                        sw.WriteLine(" orientation 0 1 0 1.57079");
                        sw.WriteLine("}");
                        sw.WriteLine("Viewpoint {");
                        sw.WriteLine(" description \"Back\"");
                        sw.WriteLine(" position {0:G7} 0 0", -VRMLViewPoint);
                        sw.WriteLine(" orientation 0 1 0 -1.57079");
                        sw.WriteLine("}");
                    }
                } else {
                    if (VRMLPerspective == Lib.Perspective.XZY) {
                        sw.WriteLine("Viewpoint {");
                        sw.WriteLine(" description \"View\"");
                        sw.WriteLine(" position 0 {0:G7} 0", -VRMLViewPoint);
                        sw.WriteLine(" orientation 1 0 0 1.57079");
                        sw.WriteLine("}");
                    } else {
                        sw.WriteLine("Viewpoint {");
                        sw.WriteLine(" description \"View\"");
                        sw.WriteLine(" position 0 0 {0:G7}", -VRMLViewPoint);
                        sw.WriteLine(" orientation 0 1 0 3.14159");
                        sw.WriteLine("}");
                    }
                }
            }

            if ((VRMLBack)) {
                sw.WriteLine("Background {");
                sw.WriteLine(" skyColor [ {0:G7} {1:G7} {2:G7} ]",
                    mBackColor.R / 255f, mBackColor.G / 255f, mBackColor.B / 255f);
                sw.WriteLine("}");
            }

            if ((VRMLLight)) {
                sw.WriteLine("DirectionalLight {");
                if (VRMLPerspective == Lib.Perspective.XZY) {
                    // Light direction is negated and, for XZY, has Y and Z swapped so it matches
                    // the exported axes. Colour is written only when it is not white, and ambient
                    // intensity only when it is nonzero.
                    sw.WriteLine(" direction {0:G7} {1:G7} {2:G7}",
                        LightDirection.X, -LightDirection.Z, -LightDirection.Y);
                } else {
                    sw.WriteLine(" direction {0:G7} {1:G7} {2:G7}",
                        -LightDirection.X, -LightDirection.Y, -LightDirection.Z);
                }
                if (LightDiffuse.ToArgb() != Color.White.ToArgb()) {
                    sw.WriteLine(" color {0:G7} {1:G7} {2:G7}",
                        LightDiffuse.R / 255f, LightDiffuse.G / 255f, LightDiffuse.B / 255f);
                }
                if (LightAmbient != 0) {
                    sw.WriteLine(" ambientIntensity {0:G7}", LightAmbient);
                }
                sw.WriteLine("}");
            }
            if (LifeKind == Planet.ALife.clsALife.Kind.Swim & VRMLSaveMode == clsALife.SaveMode.Swim) {
                sw.WriteLine("DEF Timer TimeSensor {");
                // One swim loop lasts 0.6 divided by the underwater speed; for example speed 1.2
                // gives 0.5 seconds.
                sw.WriteLine(" cycleInterval {0:G7}", 0.6 / mOriginLife.CommonState.Speed[(int)Ecosphere.UnderWater]);
                sw.WriteLine(" loop TRUE");
                sw.WriteLine("}");
            }

            switch (LifeKind) {
                case clsALife.Kind.Simple:
                case clsALife.Kind.Insect:
                    sw.WriteLine("DEF ROOT Transform {");
                    sw.WriteLine(" children [");
                    // Each visible primitive writes its own nodes at depth 1 for the chosen life,
                    // in ColPrimitive order.
                    foreach (lifPrimitive Prim in ColPrimitive.Values) {
                        if (Prim.TreeVisible) {
                            Prim.VRMLSave(LifeIndex, 1, sw, VRMLPerspective,
                            VRMLNormal, VRMLCreaseAngle, VRMLTextureName, useSuffix, VRMLTexKind);
                        }
                    }
                    sw.WriteLine(" ]");
                    sw.WriteLine("}");
                    break;
                case clsALife.Kind.Swim:
                    switch (VRMLSaveMode) {
                        case clsALife.SaveMode.Scene:
                        case clsALife.SaveMode.Cycle:
                            sw.WriteLine("DEF ROOT Transform {");
                            sw.WriteLine(" children [");
                            foreach (lifPrimitive Prim in ColPrimitive.Values) {
                                if (Prim.TreeVisible) {
                                    Prim.VRMLSave(LifeIndex, 1, sw, VRMLPerspective,
                                      VRMLNormal, VRMLCreaseAngle, VRMLTextureName, useSuffix, VRMLTexKind);
                                }
                            }
                            sw.WriteLine(" ]");
                            sw.WriteLine("}");
                            break;
                        case clsALife.SaveMode.Swim:
                            // Pose at phase 0 first; this pose is the static geometry and the
                            // first interpolator key.
                            Cycle(LifeIndex, 0f, 0f, true);
                            //***************************
                            sw.WriteLine("DEF ROOT Transform {");
                            sw.WriteLine(" children [");
                            foreach (lifPrimitive Prim in ColPrimitive.Values) {
                                if (Prim.TreeVisible) {
                                    Prim.VRMLSave(LifeIndex, 1, sw, VRMLPerspective,
                                      VRMLNormal, VRMLCreaseAngle, VRMLTextureName, useSuffix, VRMLTexKind);
                                }
                            }
                            sw.WriteLine(" ]");
                            sw.WriteLine("}");
                            //***************************
                            MemoryStream[] MsLV = new MemoryStream[ColPrimitive.Count + 1];
                            System.IO.StreamWriter[] swLV = new StreamWriter[ColPrimitive.Count + 1];
                            MemoryStream[] MsLM = new MemoryStream[ColPrimitive.Count + 1];
                            System.IO.StreamWriter[] swLM = new System.IO.StreamWriter[ColPrimitive.Count + 1];
                            MemoryStream[] MsRV = new MemoryStream[ColPrimitive.Count + 1];
                            System.IO.StreamWriter[] swRV = new System.IO.StreamWriter[ColPrimitive.Count + 1];
                            MemoryStream[] MsRM = new MemoryStream[ColPrimitive.Count + 1];
                            System.IO.StreamWriter[] swRM = new System.IO.StreamWriter[ColPrimitive.Count + 1];
                            MemoryStream[] MemLN;
                            System.IO.StreamWriter[] swLN;
                            MemoryStream[] MemNL;
                            System.IO.StreamWriter[] swNL;
                            MemoryStream[] MsRN;
                            System.IO.StreamWriter[] swRN;
                            MemoryStream[] MemNR;
                            System.IO.StreamWriter[] swNR;
                            if (VRMLNormal) {
                                MemLN = new MemoryStream[ColPrimitive.Count + 1];
                                swLN = new System.IO.StreamWriter[ColPrimitive.Count + 1];
                                MemNL = new MemoryStream[ColPrimitive.Count + 1];
                                swNL = new System.IO.StreamWriter[ColPrimitive.Count + 1];
                                MsRN = new MemoryStream[ColPrimitive.Count + 1];
                                swRN = new System.IO.StreamWriter[ColPrimitive.Count + 1];
                                MemNR = new MemoryStream[ColPrimitive.Count + 1];
                                swNR = new System.IO.StreamWriter[ColPrimitive.Count + 1];
                            } else {
                                MemLN = new MemoryStream[0];
                                swLN = new System.IO.StreamWriter[0];
                                MemNL = new MemoryStream[0];
                                swNL = new System.IO.StreamWriter[0];
                                MsRN = new MemoryStream[0];
                                swRN = new System.IO.StreamWriter[0];
                                MemNR = new MemoryStream[0];
                                swNR = new System.IO.StreamWriter[0];
                            }
                            //***********************************
                            int intIndex;
                            Vector3[] Normals;
                            intIndex = 0;
                            foreach (lifPrimitive Prim in ColPrimitive.Values) {
                                MsLV[intIndex] = new MemoryStream();
                                swLV[intIndex] = new StreamWriter(MsLV[intIndex]);
                                swLV[intIndex].WriteLine("DEF LVT" + Prim.TreeKey.ToString() + "Morph CoordinateInterpolator {");
                                swLV[intIndex].WriteLine(" key [0, 0.333333, 0.666666, 1]");
                                swLV[intIndex].WriteLine(" keyValue [");
                                swLV[intIndex].WriteLine(" #0");
                                // Phase-0 vertices are written twice: once into the interpolator
                                // and once into a spare buffer for the closing key. The normals
                                // from the first call are reused for both normal outputs.
                                Prim.VRMLSaveVertex(LifeIndex, swLV[intIndex], VRMLPerspective, true, VRMLNormal, out Normals);
                                MsLM[intIndex] = new MemoryStream();
                                swLM[intIndex] = new StreamWriter(MsLM[intIndex]);
                                Prim.VRMLSaveVertex(LifeIndex, swLM[intIndex], VRMLPerspective, true, VRMLNormal, out Normals);
                                swLM[intIndex].Flush();
                                if (VRMLNormal) {
                                    MemLN[intIndex] = new MemoryStream();
                                    swLN[intIndex] = new StreamWriter(MemLN[intIndex]);
                                    swLN[intIndex].WriteLine("DEF LNL" + Prim.TreeKey.ToString() + "Morph NormalInterpolator {");
                                    swLN[intIndex].WriteLine(" key [0, 0.333333, 0.666666, 1]");
                                    swLN[intIndex].WriteLine(" keyValue [");
                                    swLN[intIndex].WriteLine(" #0");
                                    Prim.VRMLSaveNormal(swLN[intIndex], VRMLPerspective, Normals);
                                    MemNL[intIndex] = new MemoryStream();
                                    swNL[intIndex] = new StreamWriter(MemNL[intIndex]);
                                    Prim.VRMLSaveNormal(swNL[intIndex], VRMLPerspective, Normals);
                                    swNL[intIndex].Flush();
                                }
                                //***********************
                                if (Prim.PrimMirror) {
                                    MsRV[intIndex] = new MemoryStream();
                                    swRV[intIndex] = new StreamWriter(MsRV[intIndex]);
                                    swRV[intIndex].WriteLine("DEF RVT" + Prim.TreeKey.ToString() + "Morph CoordinateInterpolator {");
                                    swRV[intIndex].WriteLine(" key [0, 0.333333, 0.666666, 1]");
                                    swRV[intIndex].WriteLine(" keyValue [");
                                    swRV[intIndex].WriteLine(" #0");
                                    Prim.VRMLSaveVertex(LifeIndex, swRV[intIndex], VRMLPerspective, false, VRMLNormal, out Normals);
                                    MsRM[intIndex] = new MemoryStream();
                                    swRM[intIndex] = new StreamWriter(MsRM[intIndex]);
                                    Prim.VRMLSaveVertex(LifeIndex, swRM[intIndex], VRMLPerspective, false, VRMLNormal, out Normals);
                                    swRM[intIndex].Flush();
                                    if (VRMLNormal) {
                                        MsRN[intIndex] = new MemoryStream();
                                        swRN[intIndex] = new StreamWriter(MsRN[intIndex]);
                                        swRN[intIndex].WriteLine("DEF RNL" + Prim.TreeKey.ToString() + "Morph NormalInterpolator {");
                                        swRN[intIndex].WriteLine(" key [0, 0.333333, 0.666666, 1]");
                                        swRN[intIndex].WriteLine(" keyValue [");
                                        swRN[intIndex].WriteLine(" #0");
                                        Prim.VRMLSaveNormal(swRN[intIndex], VRMLPerspective, Normals);
                                        MemNR[intIndex] = new MemoryStream();
                                        swNR[intIndex] = new StreamWriter(MemNR[intIndex]);
                                        Prim.VRMLSaveNormal(swNR[intIndex], VRMLPerspective, Normals);
                                        swNR[intIndex].Flush();
                                    }
                                }
                                intIndex++;
                            }

                            intIndex = 0;
                            foreach (lifPrimitive Prim in ColPrimitive.Values) {
                                // Re-poses at one third of the cycle with action time 0.75 and
                                // appends the second key.
                                Cycle(LifeIndex, 0.33333334f, 0.75f, true);
                                swLV[intIndex].WriteLine(" #0.333333");
                                Prim.VRMLSaveVertex(LifeIndex, swLV[intIndex], VRMLPerspective, true, VRMLNormal, out Normals);
                                if (VRMLNormal) {
                                    swLN[intIndex].WriteLine(" #0.333333");
                                    Prim.VRMLSaveNormal(swLN[intIndex], VRMLPerspective, Normals);
                                }
                                if (Prim.PrimMirror) {
                                    swRV[intIndex].WriteLine(" #0.333333");
                                    Prim.VRMLSaveVertex(LifeIndex, swRV[intIndex], VRMLPerspective, false, VRMLNormal, out Normals);
                                    if (VRMLNormal) {
                                        swRN[intIndex].WriteLine(" #0.333333");
                                        Prim.VRMLSaveNormal(swRN[intIndex], VRMLPerspective, Normals);
                                    }
                                }
                                intIndex++;
                            }

                            intIndex = 0;
                            foreach (lifPrimitive Prim in ColPrimitive.Values) {
                                // Re-poses at two thirds of the cycle with action time 0.5 and
                                // appends the third key.
                                Cycle(LifeIndex, 0.6666667f, 0.5f, true);
                                swLV[intIndex].WriteLine(" #0.666666");
                                Prim.VRMLSaveVertex(LifeIndex, swLV[intIndex], VRMLPerspective, true, VRMLNormal, out Normals);
                                if (VRMLNormal) {
                                    swLN[intIndex].WriteLine(" #0.666666");
                                    Prim.VRMLSaveNormal(swLN[intIndex], VRMLPerspective, Normals);
                                }
                                if (Prim.PrimMirror) {
                                    swRV[intIndex].WriteLine(" #0.666666");
                                    Prim.VRMLSaveVertex(LifeIndex, swRV[intIndex], VRMLPerspective, false, VRMLNormal, out Normals);
                                    if (VRMLNormal) {
                                        swRN[intIndex].WriteLine(" #0.666666");
                                        Prim.VRMLSaveNormal(swRN[intIndex], VRMLPerspective, Normals);
                                    }
                                }
                                intIndex++;
                            }

                            intIndex = 0;
                            foreach (lifPrimitive Prim in ColPrimitive.Values) {
                                // The closing key copies the saved phase-0 text, so the animation
                                // ends where it started; each interpolator node is then closed.
                                swLV[intIndex].WriteLine(" #1");
                                MsLM[intIndex].Seek(0, System.IO.SeekOrigin.Begin);
                                StreamReader SR = new StreamReader(MsLM[intIndex]);
                                swLV[intIndex].Write(SR.ReadToEnd());
                                swLV[intIndex].WriteLine(" ]");
                                swLV[intIndex].WriteLine("}");
                                if (VRMLNormal) {
                                    swLN[intIndex].WriteLine(" #1");
                                    MemNL[intIndex].Seek(0, System.IO.SeekOrigin.Begin);
                                    SR = new StreamReader(MemNL[intIndex]);
                                    swLN[intIndex].Write(SR.ReadToEnd());
                                    swLN[intIndex].WriteLine(" ]");
                                    swLN[intIndex].WriteLine("}");
                                }
                                if (Prim.PrimMirror) {
                                    swRV[intIndex].WriteLine(" #1");
                                    MsRM[intIndex].Seek(0, System.IO.SeekOrigin.Begin);
                                    SR = new StreamReader(MsRM[intIndex]);
                                    swRV[intIndex].Write(SR.ReadToEnd());
                                    swRV[intIndex].WriteLine(" ]");
                                    swRV[intIndex].WriteLine("}");
                                    if (VRMLNormal) {
                                        swRN[intIndex].WriteLine(" #1");
                                        MemNR[intIndex].Seek(0, System.IO.SeekOrigin.Begin);
                                        SR = new StreamReader(MemNR[intIndex]);
                                        swRN[intIndex].Write(SR.ReadToEnd());
                                        swRN[intIndex].WriteLine(" ]");
                                        swRN[intIndex].WriteLine("}");
                                    }
                                }
                                intIndex++;
                            }

                            intIndex = 0;
                            // Each finished interpolator is flushed and copied into the file after
                            // the geometry, left-half ones first.
                            foreach (lifPrimitive Prim in ColPrimitive.Values) {
                                swLV[intIndex].Flush();
                                MsLV[intIndex].Seek(0, System.IO.SeekOrigin.Begin);
                                StreamReader SR = new StreamReader(MsLV[intIndex]);
                                sw.Write(SR.ReadToEnd());
                                if (VRMLNormal) {
                                    swLN[intIndex].Flush();
                                    MemLN[intIndex].Seek(0, System.IO.SeekOrigin.Begin);
                                    SR = new StreamReader(MemLN[intIndex]);
                                    sw.Write(SR.ReadToEnd());
                                }
                                if (Prim.PrimMirror) {
                                    swRV[intIndex].Flush();
                                    MsRV[intIndex].Seek(0, System.IO.SeekOrigin.Begin);
                                    SR = new StreamReader(MsRV[intIndex]);
                                    sw.Write(SR.ReadToEnd());
                                    if (VRMLNormal) {
                                        swRN[intIndex].Flush();
                                        MemNR[intIndex].Seek(0, System.IO.SeekOrigin.Begin);
                                        SR = new StreamReader(MemNR[intIndex]);
                                        sw.Write(SR.ReadToEnd());
                                    }
                                }
                                intIndex++;
                            }

                            intIndex = 0;
                            // Routes the timer's fraction into each interpolator and each
                            // interpolator's output into the matching coordinate or normal node
                            // named by the primitive's TreeKey.
                            foreach (lifPrimitive Prim in ColPrimitive.Values) {
                                sw.WriteLine("ROUTE Timer.fraction_changed TO LVT" + Prim.TreeKey.ToString() + "Morph.set_fraction");
                                sw.WriteLine("ROUTE LVT" + Prim.TreeKey.ToString() + "Morph.value_changed TO LVT" + Prim.TreeKey.ToString() + ".set_point");
                                if (Prim.PrimMirror) {
                                    sw.WriteLine("ROUTE Timer.fraction_changed TO RVT" + Prim.TreeKey.ToString() + "Morph.set_fraction");
                                    sw.WriteLine("ROUTE RVT" + Prim.TreeKey.ToString() + "Morph.value_changed TO RVT" + Prim.TreeKey.ToString() + ".set_point");
                                }
                                if (VRMLNormal) {
                                    sw.WriteLine("ROUTE Timer.fraction_changed TO LNL" + Prim.TreeKey.ToString() + "Morph.set_fraction");
                                    sw.WriteLine("ROUTE LNL" + Prim.TreeKey.ToString() + "Morph.value_changed TO LNL" + Prim.TreeKey.ToString() + ".set_vector");
                                    if (Prim.PrimMirror) {
                                        sw.WriteLine("ROUTE Timer.fraction_changed TO RNL" + Prim.TreeKey.ToString() + "Morph.set_fraction");
                                        sw.WriteLine("ROUTE RNL" + Prim.TreeKey.ToString() + "Morph.value_changed TO RNL" + Prim.TreeKey.ToString() + ".set_vector");
                                    }
                                }
                                intIndex++;
                            }
                            break;
                    }
                    break;
            }

            // Closing the writer flushes the file; the in-memory buffers are left for the garbage
            // collector.
            sw.Close();
        }
    }
}
