/*
 * Test helper that shows by message whether an object has been garbage-collected. CheckObject
 * keeps only a weak reference to the object, and IsItDead, which needs CheckObject called first,
 * forces collection and finalizers before checking.
 */
using System;

namespace Bralator.VisualTest
{
    public static class MemoryLeak
    {
        public static WeakReference Reference { get; private set; }

        public static void CheckObject(object ObjToCheck)
        {
            Reference = new WeakReference(ObjToCheck);
        }

        public static void IsItDead()
        {
            // Force garbage collection.
            GC.Collect();
            // Wait for all finalizers to complete before continuing.
            GC.WaitForPendingFinalizers();

            if (Reference.IsAlive)
            {
                Message.Info("Still here");
            }
            else
            {
                Message.Info("I 'm dead");
            }
        }
    }
}
