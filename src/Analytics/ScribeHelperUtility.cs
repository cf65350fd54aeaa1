/*
 * Constant key strings and static arrays of accepted types, grouped by category, for checking a
 * value's type and picking a scribe key. Each category has a key and an array whose name shares
 * its stem, such as INT with ACCEPTED_INT.
 */
using System;
using UnityEngine;
using System.Collections.Generic;

namespace ALVALIX.Analytics
{
    //Simple static utility for checking on types and other data
    public static class ScribeHelperUtility
    {
        //Scribe Key Constants
        public const string INT_TYPE_SCRIBE_KEY = "int";
        /// <summary>
        /// Shared by string and by the bool and Unity struct types in ACCEPTED_STRING_SCRIBE_TYPES.
        /// </summary>
        public const string STRING_TYPE_SCRIBE_KEY = "normal";
        public const string FLOAT_TYPE_SCRIBE_KEY = "float";
        public const string DOUBLE_TYPE_SCRIBE_KEY = "double";
        public const string STRING_VECTOR_SCRIBE_KEY = "normvector";

        //Accepted types for our scribe method
        public static readonly Type[] ACCEPTED_INT_SCRIBE_TYPES = new Type[]
        {
            typeof(int)
        };

        /// <summary>
        /// Bool, Vector3, Vector2 and Quaternion have no key of their own and are grouped with
        /// string here.
        /// </summary>
        public static readonly Type[] ACCEPTED_STRING_SCRIBE_TYPES = new Type[]
        {
            typeof(string),
            typeof(bool),
            typeof(Vector3),
            typeof(Vector2),
            typeof(Quaternion)
        };

        public static readonly Type[] ACCEPTED_FLOAT_SCRIBE_TYPES = new Type[]
        {
            typeof(float)
        };

        public static readonly Type[] ACCEPTED_DOUBLE_SCRIBE_TYPES = new Type[]
        {
            typeof(double)
        };

        /// <summary>
        /// Each element type is listed as both List&lt;T&gt; and T[] because Type objects compare
        /// exactly, so typeof(List&lt;int&gt;) never equals typeof(int[]).
        /// </summary>
        public static readonly Type[] ACCEPTED_STRING_ARRAY_SCRIBE_TYPES = new Type[]
        {
            typeof(List<int>),
            typeof(int[]),
            typeof(List<string>),
            typeof(string[]),
            typeof(List<bool>),
            typeof(bool[]),
            typeof(List<float>),
            typeof(float[]),
            typeof(List<double>),
            typeof(double[]),
            typeof(List<Vector3>),
            typeof(Vector3[]),
            typeof(List<Vector2>),
            typeof(Vector2[]),
            typeof(List<Quaternion>),
            typeof(Quaternion[])
        };
    }
}
