// A small input assembly playing a game's code: the attributes bcl looks for by name, one job interface with its
// producer, two jobs and a few static functions.
using System;

namespace Example
{
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Method)]
    public class BurstCompileAttribute : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Interface)]
    public class JobProducerTypeAttribute : Attribute
    {
        public JobProducerTypeAttribute(Type producerType)
        {
            ProducerType = producerType;
        }

        public Type ProducerType { get; }
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class MonoPInvokeCallbackAttribute : Attribute
    {
        public MonoPInvokeCallbackAttribute(Type delegateType)
        {
        }
    }

    [JobProducerType(typeof(JobProducer<>))]
    public interface IJob
    {
        void Execute();
    }

    public static class JobProducer<T> where T : struct, IJob
    {
        /// <summary>
        /// The job is passed by ref, so fields it sets, such as Result or Value, are written back
        /// to the caller's struct.
        /// </summary>
        public static void Execute(ref T job)
        {
            job.Execute();
        }

        public static void ExecuteWrapper(ref T job)
        {
            Execute(ref job);
        }
    }

    [BurstCompile]
    public struct AddJob : IJob
    {
        public int A, B, Result;

        public void Execute()
        {
            Result = A + B;
        }
    }

    [BurstCompile]
    public struct ScaleJob : IJob
    {
        public float Value, Factor;

        public void Execute()
        {
            Value *= Factor;
        }
    }

    public delegate int BinaryFunction(int a, int b);

    [BurstCompile]
    public static class MathFunctions
    {
        [BurstCompile]
        [MonoPInvokeCallback(typeof(BinaryFunction))]
        public static int Add(int a, int b)
        {
            return a + b;
        }

        [BurstCompile]
        public static float Lerp(float a, float b, float t)
        {
            // a is returned at t = 0 and b at t = 1; for example a = 2, b = 6, t = 0.25 gives 2 +
            // 4 × 0.25 = 3.
            return a + (b - a) * t;
        }

        /// <summary>
        /// Square has no BurstCompile, so the tests find it only through --type or --method and
        /// never from the root assembly.
        /// </summary>
        public static int Square(int x)
        {
            return x * x;
        }
    }

    public static class TextFunctions
    {
        /// <summary>
        /// A string parameter is a reference type, so compiling this method fails with a
        /// managed-type error, as AManagedTypeInASignatureIsAnError expects.
        /// </summary>
        public static int Length(string text)
        {
            return text.Length;
        }
    }
}
