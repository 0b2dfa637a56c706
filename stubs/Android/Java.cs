// A stand-in for Android: the Java.Lang, Java.Lang.Reflect, Java.Util and Java.Util.Concurrent
// bindings that the app calls. There is no JVM, so Class.ForName always throws.
using System;
using System.Collections.Generic;
using System.Threading;

namespace Java.Lang
{
    public class Object
    {
        private readonly object value;

        public Object()
        {
        }

        private Object(object value)
        {
            this.value = value;
        }

        public static implicit operator Object(string value) => value == null ? null : new Object(value);
        public static implicit operator Object(bool value) => new Object(value);
        public static explicit operator string(Object value) => value?.ToString();

        public override string ToString()
        {
            return value != null ? value.ToString() : base.ToString();
        }
    }

    public class Exception : System.Exception
    {
        public Exception(string message = null) : base(message)
        {
        }

        public void PrintStackTrace()
        {
            Console.Error.WriteLine(this);
        }
    }

    public class ClassNotFoundException : Exception
    {
        public ClassNotFoundException(string message) : base(message)
        {
        }
    }

    public interface IRunnable
    {
        void Run();
    }

    public class Runnable : Object, IRunnable
    {
        private readonly Action action;

        public Runnable(Action action)
        {
            this.action = action;
        }

        public void Run()
        {
            action();
        }
    }

    public class Class : Object
    {
        public static Class ForName(string className)
        {
            // Every name throws here, even the name of a class that exists, unlike Java, which
            // loads a class it can find.
            throw new ClassNotFoundException(className);
        }

        public Reflect.Method GetDeclaredMethod(string name, params Class[] parameterTypes)
        {
            // Every lookup throws here, even for a declared method, where Java returns the method.
            throw new Exception("NoSuchMethodException: " + name);
        }
    }

    public sealed class Boolean : Object
    {
        public static readonly Class Type = new Class();
    }

    public class StringBuilder : Object
    {
        private readonly System.Text.StringBuilder builder = new System.Text.StringBuilder();

        public StringBuilder Append(string text)
        {
            builder.Append(text);
            return this;
        }

        public StringBuilder Insert(int offset, string text)
        {
            builder.Insert(offset, text);
            return this;
        }

        public override string ToString()
        {
            return builder.ToString();
        }
    }
}

namespace Java.Lang.Reflect
{
    public class Method : Object
    {
        public bool Accessible { get; set; }

        public Object Invoke(Object receiver, params Object[] args)
        {
            throw new Exception("no JVM");
        }
    }
}

namespace Java.Util
{
    public class LinkedList : Java.Lang.Object
    {
    }
}

namespace Java.Util.Concurrent
{
    public interface IExecutorService
    {
        void Submit(Java.Lang.IRunnable task);
    }

    public static class Executors
    {
        /// <summary>
        /// Runs the tasks on the .NET thread pool, where the device sees them as background work.
        /// </summary>
        public static IExecutorService NewFixedThreadPool(int threads)
        {
            // The thread count is ignored here, and tasks share the .NET pool, unlike Java's fixed
            // pool, which runs at most that many tasks at once.
            return new PoolExecutor();
        }

        private class PoolExecutor : IExecutorService
        {
            public void Submit(Java.Lang.IRunnable task)
            {
                ThreadPool.QueueUserWorkItem(state => task.Run());
            }
        }
    }

    public class LinkedBlockingDeque : Java.Lang.Object
    {
        private readonly LinkedList<Java.Lang.Object> items = new LinkedList<Java.Lang.Object>();

        public void AddFirst(Java.Lang.Object item)
        {
            lock (items) items.AddFirst(item);
        }

        public int Size()
        {
            lock (items) return items.Count;
        }

        public Java.Lang.Object RemoveFirst()
        {
            lock (items)
            {
                // An empty deque throws NullReferenceException here, where Java throws
                // NoSuchElementException.
                Java.Lang.Object first = items.First.Value;
                items.RemoveFirst();
                return first;
            }
        }

        public Java.Lang.Object RemoveLast()
        {
            lock (items)
            {
                Java.Lang.Object last = items.Last.Value;
                items.RemoveLast();
                return last;
            }
        }
    }
}
