using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Threading.Tasks;
using Windows.Storage;
using Windows.UI.Xaml.Controls;

namespace Taldeno.Common
{
    /// <summary>
    /// Keeps the session state (each registered frame's navigation state and its pages' state)
    /// across a termination: SaveAsync writes it to the local folder when the app is suspended,
    /// RestoreAsync reads it back on the next launch and puts the frames where they were.
    /// </summary>
    internal sealed class SuspensionManager
    {
        private const string SessionStateFilename = "_sessionState.xml";
        private static Dictionary<string, object> _sessionState = new Dictionary<string, object>();
        private static readonly Dictionary<string, WeakReference<Frame>> RegisteredFrames = new Dictionary<string, WeakReference<Frame>>();
        private static readonly DataContractSerializer Serializer =
            new DataContractSerializer(typeof(Dictionary<string, object>), new[] { typeof(Dictionary<string, object>) });

        public static Dictionary<string, object> SessionState
        {
            get { return _sessionState; }
        }

        public static async Task SaveAsync()
        {
            foreach (var registration in RegisteredFrames)
            {
                Frame frame;
                if (registration.Value.TryGetTarget(out frame))
                {
                    SessionStateForFrame(frame)["Navigation"] = frame.GetNavigationState();
                }
            }

            var file = await ApplicationData.Current.LocalFolder.CreateFileAsync(SessionStateFilename, CreationCollisionOption.ReplaceExisting);
            using (var stream = await file.OpenStreamForWriteAsync())
            {
                Serializer.WriteObject(stream, _sessionState);
            }
        }

        public static async Task RestoreAsync()
        {
            var file = await ApplicationData.Current.LocalFolder.GetFileAsync(SessionStateFilename);
            using (var stream = await file.OpenStreamForReadAsync())
            {
                _sessionState = (Dictionary<string, object>)Serializer.ReadObject(stream);
            }

            foreach (var registration in RegisteredFrames)
            {
                Frame frame;
                object navigation;
                if (registration.Value.TryGetTarget(out frame) && SessionStateForFrame(frame).TryGetValue("Navigation", out navigation))
                {
                    frame.SetNavigationState((string)navigation);
                }
            }
        }

        /// <summary>
        /// The frame's state is kept under the key; a later frame registered under the same key
        /// takes its place.
        /// </summary>
        public static void RegisterFrame(Frame frame, string sessionStateKey)
        {
            RegisteredFrames[sessionStateKey] = new WeakReference<Frame>(frame);
        }

        public static Dictionary<string, object> SessionStateForFrame(Frame frame)
        {
            Frame registered = null;
            var key = RegisteredFrames.FirstOrDefault(r => r.Value.TryGetTarget(out registered) && registered == frame).Key ?? "";
            object frameState;
            if (!_sessionState.TryGetValue(key, out frameState))
            {
                frameState = new Dictionary<string, object>();
                _sessionState[key] = frameState;
            }
            return (Dictionary<string, object>)frameState;
        }
    }
}
