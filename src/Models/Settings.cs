/*
 * Wraps the app's local settings store in typed properties. Each getter reads through GetValue,
 * which writes the default into the store on the first read so later reads return the same value.
 * Setters write straight through. RemindersOn also schedules or cancels reminders, and
 * SavedVersionInfo round-trips a Config as a JSON string.
 */
using Taldeno.Models;
using Taldeno.Util;
using Newtonsoft.Json;
using Windows.Foundation.Collections;
using Windows.Storage;

namespace Taldeno.Models
{
    public class Settings
    {
        private readonly IPropertySet _settings = ApplicationData.Current.LocalSettings.Values;

        public bool SoundEffectsOn
        {
            get { return GetValue<bool>("SoundEffectsOn", true); } 
            set { _settings["SoundEffectsOn"] = value; }
        }

        public bool ListenChallengesOn
        {
            // Stored under the "SpeakerOn" key, not under the property's name.
            get { return GetValue<bool>("SpeakerOn", true); }
            set { _settings["SpeakerOn"] = value; }
        }

        public bool RemindersOn
        {
            get { return GetValue<bool>("RemindersOn", true); }
            set
            {
                _settings["RemindersOn"] = value;

                // Runs on every assignment, even when the value has not changed.
                if (value) NotificationUtils.ScheduleReminders();
                else NotificationUtils.UnscheduleReminders();
            }
        }

        public double TreeScrollPosition
        {
            get { return GetValue<double>("TreeScrollPosition", 0.0); }
            set { _settings["TreeScrollPosition"] = value; }
        }

        public int LaunchCount
        {
            get { return GetValue<int>("LaunchCount", 0); }
            set { _settings["LaunchCount"] = value; }
        }

        public bool SeenHintPopover
        {
            get { return GetValue<bool>("SeenHintPopover", false); }
            set { _settings["SeenHintPopover"] = value; }
        }

        public bool ShowTrialWall
        {
            get { return GetValue<bool>("ShowTrialWall", false); }
            set { _settings["ShowTrialWall"] = value; }
        }

        public string FirstLaunchDeviceUiLanguage
        {
            get { return GetValue<string>("FirstLaunchDeviceUiLanguage", ""); }
            set { _settings["FirstLaunchDeviceUiLanguage"] = value; }
        }

        public string JWT
        {
            get { return GetValue<string>("JWT", ""); }
            set { _settings["JWT"] = value; }
        }

        public Config SavedVersionInfo
        {
            // On first read, a serialized default Config is stored and then deserialized back.
            get { return JsonConvert.DeserializeObject<Config>(GetValue<string>("SavedVersionInfo",
                JsonConvert.SerializeObject(new Config()))); }
            set { _settings["SavedVersionInfo"] = JsonConvert.SerializeObject(value); }
        }

        public string DefaultTrackingId
        {
            // A random 64-character string is generated on each read but stored only the first
            // time, so the id stays fixed once persisted.
            get { return GetValue<string>("DefaultTrackingId", Utils.GetRandomString(64)); }
            set { _settings["DefaultTrackingId"] = value; }
        }

        /// <summary>
        /// The default is cast to T before it is stored, so a default of the wrong type throws
        /// InvalidCastException.
        /// </summary>
        private T GetValue<T>(string key, object defaultValue)
        {
            if (!_settings.ContainsKey(key)) _settings[key] = (T) defaultValue;
            // A stored value of a different type than T also throws here.
            return (T) _settings[key];
        }
    }
}
