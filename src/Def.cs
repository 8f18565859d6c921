/*
 * Holds one entry's settings as plain public fields with no logic of its own; a few fields start
 * at non-default values, so any left unset keep those instead of zero.
 */
using BepInEx;
using System.IO;
using Photon.Pun;
using REPOLib;
using REPOLib.Modules;
using UnityEngine;
using UnityEngine.Audio;

namespace PyroOverdrive
{
    public class Def
    {
        public string Name;
        public string File;
        public Kind Kind;
        public int Price;
        public float Mass;
        public float Drag;
        public float Ang;
        public float Sphere;
        public Vector3 FuseA;
        public Vector3 FuseB;
        public Vector3 Com;
        public float Size;
        public int Dmg;
        public int EnemyDmg;
        public float Force;
        public float Shake;
        public float Inv;
        public int Clip;
        public float Vol;
        public int Shots;
        public Color Col;
        /// <summary>
        /// Starts empty rather than null, so reading it before assignment still yields a string.
        /// </summary>
        public string Clip2 = "";
        public int Var;
        /// <summary>
        /// Defaults to 1 rather than 0, as do Scale and Tier below.
        /// </summary>
        public float Pitch = 1f;
        public int FxS;
        public int Idx;
        public float SubV;
        public float Scale = 1f;
        public int Xfx;
        /// <summary>
        /// Defaults to white rather than the all-zero Color, which is transparent black.
        /// </summary>
        public Color Col2 = Color.white;
        public float Tier = 1f;
    }
}
