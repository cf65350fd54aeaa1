using UnityEngine;
using System;

namespace ALVALIX.Networking
{
    /*
     * This exists to prevent heavy use of GC when serializing a lot of small objects.
     * 
     * If you're making heavy use of any sort of object to serialize (or otherwise) to the point of bottlenecking the GC
     *  then you can implement an interface on the classes to track within here to build a relatively lightweight
     *  object pool.
     *  
     *  To use:
     *      Have class you want to add have the IPureCSharpPoolElement interface.
     *      Next you need to call PureCSharpPool<ClassNameHere>.GetFromPool() to get an element of your type from the pool
     *      When finished with the object, call PureCSharpPool<ClassNameHere>.Return(obj) to return it back to the pool
     *      That should be all you need. Any other object initialization that you needed can be done in the ReturnedToPool call defined by the interface.
     *      
     *      Just don't hold onto references when you're done with them otherwise they wont get thrown back recycled into the pool and it does the game no good.
    */

    public static class PureCSharpPool<T> where T : IPureCSharpPoolElement, new()
    {
        /// <summary>
        /// When full, the backing array doubles, for example from 1024 to 2048 slots.
        /// </summary>
        private const int GROWTH_RATE = 2;
        private const int INITIAL_CAPACITY = 1024;
        
        public static int Capacity => _poolCapacity;
        public static int Count => _pooledObjectsCount;
        /// <summary>
        /// Balance is objects handed out minus objects returned; it only goes down for objects the
        /// pool accepts.
        /// </summary>
        public static int Balance => _balance;

        public class DebugTrace
        {
            public T AllocatedElement;
            public string Stacktrace;
        }

        private static T[] _pooledObjects = new T[INITIAL_CAPACITY];

        private static int _balance = 0;
        
        private static int _pooledObjectsCount = 0;
        private static int _poolCapacity = INITIAL_CAPACITY;

        /// <summary>
        /// Takes the most recently returned object first, like a stack; allocates a new one when
        /// empty.
        /// </summary>
        public static T GetFromPool()
        {
            _balance++;
            
            if (_pooledObjectsCount > 0)
            {
                _pooledObjectsCount--;
                
                return _pooledObjects[_pooledObjectsCount];
            }

            var newObj = new T();
            // Only objects marked here are accepted back by Return.
            newObj.CreatedByPool = true;
            
            return newObj;
        }

        public static void Return(T obj)
        {
            // Objects built with new outside the pool are refused so the pool only holds its own
            // elements.
            if (!obj.CreatedByPool)
            {
                Debug.LogWarning("Returning object that was not created by pool. No error but you are " +
                                 "allocating for each one it would seem.");
                return;
            }

            // Growth happens on return, since only returns add entries to the array.
            if (_pooledObjectsCount >= _poolCapacity)
            {
                _poolCapacity *= GROWTH_RATE;
                Array.Resize(ref _pooledObjects, _poolCapacity);
            }
            
            // Nothing checks for duplicates, so returning the same object twice stores it twice
            // and hands it out twice.
            _pooledObjects[_pooledObjectsCount] = obj;

            _balance--;
            _pooledObjectsCount++;
            
            // Reset runs after the object is stored, so its fields are cleared before the next
            // GetFromPool.
            obj.ReturnedToPool();
        }
        
        public static void ResetPool()
        {
            // The logged size is the capacity before the reset.
            Debug.Log($"Resetting pool size to {_poolCapacity}");
            _poolCapacity = INITIAL_CAPACITY;
            // Pooled objects are dropped for the GC; Balance is left unchanged.
            _pooledObjects = new T[_poolCapacity];
            _pooledObjectsCount = 0;
        }
    }
}
