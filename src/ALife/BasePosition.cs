/*
 * Holds one turtle state of the lady language: pen colour, position, rotation and scale, force and
 * bending values, the previous frame's values, texture range, detail level and command links.
 * Because it is a struct, assignment copies every value field at once.
 */
using System.Drawing;
using Microsoft.DirectX;

namespace Planet.ALife
{
    /// <summary>ローカル基点（レディ言語のタートルの状態）</summary>
    public struct BasePosition
    {
        public Color Pencolor;                  //!< ペンの色
        public Vector3 Position;                //!< 位置
        public Vector3 Rotation;                //!< 回転（ラジアン）
        public Vector3 Scale;                   //!< 拡大率
        public Quaternion LocalRotation;        //!< ローカル回転
        public Quaternion ForceQuaternion;      //!< 力の回転
        public Quaternion lastFrame;            //!< 前回の枠
        public Vector3 ForceDirection;          //!< 力の方向
        public Vector3 lastScale;               //!< 前回の拡大率
        public Vector3 lastVector;              //!< 前回の方向
        public float Bendy;                     //!< しなり
        public float ForceStrength;             //!< 力の強さ
        public float Theta;                     //!< 角度
        public float lastAngle;                 //!< 前回の角度
        public float lastTension;               //!< 前回の張力
        public float u0, u1, v0, v1;            //!< テクスチャの範囲
        public int ForceType;                   //!< 力の種類
        public int Level;                       //!< 詳細度
        public int ParentIndex;                 //!< 親コマンド
        public int RootIndex;                   //!< 根コマンド
        public Lib.PrimMaterial Mat;            //!< 素材
        public Matrix ParallelFrame;            //!< 平行移動枠
        /// <summary>
        /// System.Random is a class, so copies of this struct share one generator and draw from one
        /// sequence.
        /// </summary>
        public System.Random Rnd;               //!< 乱数
    }
}
