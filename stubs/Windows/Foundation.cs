// Stand-in for the Windows Runtime: Windows.Foundation (geometry and async operations), with the
// interop pieces (AsTask, GetAwaiter, AsyncInfo, stream extensions) that the real .NET projection
// gives. Async operations wrap System.Threading.Tasks.Task.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Windows.Foundation;

[assembly: InternalsVisibleTo("Taldeno.Tests")]

namespace Windows.Foundation
{
    public struct Point
    {
        public Point(double x, double y) { X = x; Y = y; }
        public double X { get; set; }
        public double Y { get; set; }
    }

    public struct Size
    {
        public Size(double width, double height) { Width = width; Height = height; }
        public double Width { get; set; }
        public double Height { get; set; }
    }

    public struct Rect
    {
        /// <summary>
        /// Unlike the Windows Runtime projection, which throws on a negative width or height, this
        /// stub keeps any value.
        /// </summary>
        public Rect(double x, double y, double width, double height) { X = x; Y = y; Width = width; Height = height; }
        public double X { get; set; }
        public double Y { get; set; }
        public double Width { get; set; }
        public double Height { get; set; }
    }

    public delegate void TypedEventHandler<TSender, TResult>(TSender sender, TResult args);

    public interface IAsyncInfo
    {
        void Cancel();
    }

    public interface IAsyncAction : IAsyncInfo { }

    public interface IAsyncOperation<TResult> : IAsyncInfo { }

    public interface IAsyncOperationWithProgress<TResult, TProgress> : IAsyncInfo { }

    internal class TaskAsync<TResult> : IAsyncAction, IAsyncOperation<TResult>
    {
        readonly CancellationTokenSource _cancel = new CancellationTokenSource();
        internal readonly Task<TResult> Task;

        internal TaskAsync(Func<CancellationToken, Task<TResult>> start)
        {
            Task = start(_cancel.Token);
        }

        public void Cancel() { _cancel.Cancel(); }
    }

    internal sealed class TaskAsync<TResult, TProgress> : TaskAsync<TResult>, IAsyncOperationWithProgress<TResult, TProgress>
    {
        internal TaskAsync(Func<CancellationToken, Task<TResult>> start) : base(start) { }
    }
}

namespace Windows.Foundation.Collections
{
    public interface IPropertySet : IDictionary<string, object> { }
}

namespace System
{
    public static class WindowsRuntimeSystemExtensions
    {
        /// <summary>
        /// Unlike the real projection, which wraps any async operation, these casts work only on
        /// operations made by this stub's AsyncInfo, and an action is read as a TaskAsync of
        /// object.
        /// </summary>
        static Task<T> Of<T>(IAsyncInfo source) { return ((TaskAsync<T>)source).Task; }

        static Task Of(IAsyncInfo source) { return ((TaskAsync<object>)source).Task; }

        public static Task AsTask(this IAsyncAction source) { return Of(source); }
        public static Task<T> AsTask<T>(this IAsyncOperation<T> source) { return Of<T>(source); }
        public static Task<T> AsTask<T, P>(this IAsyncOperationWithProgress<T, P> source) { return Of<T>(source); }

        public static Task<T> AsTask<T, P>(this IAsyncOperationWithProgress<T, P> source, CancellationToken token)
        {
            token.Register(source.Cancel);
            return Of<T>(source);
        }

        public static TaskAwaiter GetAwaiter(this IAsyncAction source) { return Of(source).GetAwaiter(); }
        public static TaskAwaiter<T> GetAwaiter<T>(this IAsyncOperation<T> source) { return Of<T>(source).GetAwaiter(); }
        public static TaskAwaiter<T> GetAwaiter<T, P>(this IAsyncOperationWithProgress<T, P> source) { return Of<T>(source).GetAwaiter(); }
    }
}

namespace System.Runtime.InteropServices.WindowsRuntime
{
    public static class AsyncInfo
    {
        public static IAsyncAction Run(Func<CancellationToken, Task> start)
        {
            return new TaskAsync<object>(async token => { await start(token); return null; });
        }

        public static IAsyncOperation<T> Run<T>(Func<CancellationToken, Task<T>> start)
        {
            return new TaskAsync<T>(start);
        }

        internal static IAsyncOperationWithProgress<T, P> RunWithProgress<T, P>(Func<CancellationToken, Task<T>> start)
        {
            return new TaskAsync<T, P>(start);
        }
    }
}
