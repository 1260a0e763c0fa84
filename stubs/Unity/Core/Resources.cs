// Stand-in for Unity (UnityEngine.Resources): FindObjectsOfTypeAll sees every live object.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object
        {
            List<T> found = new List<T>();
            foreach (Object o in StandInLoop.LiveObjects())
                if (o is T t)
                    found.Add(t);
            return found.ToArray();
        }

    }
}
