using System;
using System.IO;
using Microsoft.DirectX;

namespace Planet.ALife
{
    /// <summary>owl言語のインタープリタ</summary>
    internal class owlInterpreter
    {
        public enum Dkind { Sngle, Vector3, Life }

        /// <summary>命ごとの脳の状態</summary>
        public class brainData
        {
            public object[] Stack;
            public int StackPt;
            public int Exception;
            public string Error = "";
            public int Position = -1;
            public brainData(clsLife Life) { throw new NotImplementedException(); }
            public void brainInit() { throw new NotImplementedException(); }
            public void EggFileOpen(BinaryReader fr) { throw new NotImplementedException(); }
            public void EggFileSave(BinaryWriter fw) { throw new NotImplementedException(); }
        }

        public owlInterpreter(clsALife ALife) { throw new NotImplementedException(); }
        public string Name { get { throw new NotImplementedException(); } set { throw new NotImplementedException(); } }
        public bool ProgramReaded { get { throw new NotImplementedException(); } }
        public string Program { get { throw new NotImplementedException(); } set { throw new NotImplementedException(); } }
        public void Load(BinaryReader fr) { throw new NotImplementedException(); }
        public void Run(float StepTime, brainData Brain, ref string strDebug) { throw new NotImplementedException(); }
        public void OnMessage(float StepTime, clsALife.MessageData msg, brainData Brain, ref string strDebug) { throw new NotImplementedException(); }
        public Lib.owlMsg NameToOwlMsg(string Name) { throw new NotImplementedException(); }
        public void EggFileOpen(BinaryReader fr) { throw new NotImplementedException(); }
        public void EggFileSave(BinaryWriter fw) { throw new NotImplementedException(); }
        public static Vector3 LifeValueCheck(clsALife cLife, Vector3 Value) { throw new NotImplementedException(); }
        public static void GetLifeDot(brainData Brain, clsALife cLife, Lib.owlLifeDot intSq, ref Vector3 Value, ref Dkind datKind) { throw new NotImplementedException(); }
    }
}
