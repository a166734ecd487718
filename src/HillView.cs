/*
 * A serializable data holder for one hill's state: readiness, contest, movement endpoints and
 * timing, radius, and per-team charge, progress and capture counts, plus a Target value.
 */
using System;
using UnityEngine;

namespace ArenaPvP {
    [Serializable] sealed class HillView {
        public bool Ready;
        public bool Contested;
        public Vector3 From, To;
        public float MoveRemaining, MoveDuration;
        public float Radius;
        public float RedCharge;
        public float BlueCharge;
        public float RedProgress;
        public float BlueProgress;
        public int RedCaptures;
        public int BlueCaptures;
        public int Target;
    }
}
