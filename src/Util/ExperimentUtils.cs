/*
 * Reads per-user experiment records to answer which condition a feature should use, and reports
 * treatment as a side effect. GetConditionAndTreat looks up the user's Record and returns its
 * condition. The first time a user is treated, or treated in a new context, it notifies the
 * server, updates the record in place, re-registers tracking properties and sends a tracking
 * event. Tracking properties are built from the same shared DuoApp.User.Experiments dictionary.
 */
using System.Collections.Generic;
using Taldeno.Extensions;
using Newtonsoft.Json;

namespace Taldeno.Util
{
    public static class ExperimentUtils
    {
        /// <summary>
        /// Returned for experiments the user has no record of, and the default for a new Record's
        /// Condition and Destiny.
        /// </summary>
        private static readonly string ControlCondition = "control";

        /// <summary>
        /// Unknown experiments (or a null experiment map) yield "control" with no side effects.
        /// Ineligible records return their stored condition without being treated. Otherwise the
        /// stored condition is returned after any needed treatment.
        /// </summary>
        public static string GetConditionAndTreat(string experimentName, string context = null)
        {
            var experiments = DuoApp.User.Experiments ?? new Dictionary<string, Record>();

            if (!experiments.ContainsKey(experimentName))
            {
                return ControlCondition;
            }

            var experiment = experiments[experimentName];

            if (!experiment.Eligible)
            {
                return experiment.Condition;
            }

            // A null context counts as already covered. Example: with Treated true and Contexts
            // {"a"}, context "b" gives false, so the user is treated again and "b" is added.
            // Context "a" or null gives true, and nothing is sent.
            var newConditionContext = context == null || experiment.Contexts.Contains(context);

            if (!(experiment.Treated && newConditionContext))
            {
                DuoApi.TreatUser(experimentName, context).FireAndForget();

                experiment.Treated = true;

                if (!newConditionContext)
                {
                    experiment.Contexts.Add(context);
                }

                // Runs after Treated and Contexts are updated so the registered properties include
                // this experiment.
                RegisterTrackingProperties();

                DuoApp.Track("treatment_record_updated", new Dictionary<string, object>
                {
                    ["experiment_name"] = experimentName
                }).FireAndForget();
            }

            return experiment.Condition;
        }

        private static Dictionary<string, object> GetTrackingProperties()
        {
            var experiments = DuoApp.User.Experiments;
            var properties = new Dictionary<string, object>();

            foreach (var entry in experiments)
            {
                var experimentName = entry.Key;
                var experiment = entry.Value;

                // If the user wasn't in the experiment, don't track it
                if (!experiment.Treated)
                {
                    continue;
                }

                // Destiny, not Condition, is what is reported. A non-empty context set is also
                // reported under "<name>_contexts".
                properties[experimentName] = experiment.Destiny;

                if (experiment.Contexts.Count > 0)
                {
                    properties[experimentName + "_contexts"] = experiment.Contexts;
                }
            }

            return properties;
        }

        private static void RegisterTrackingProperties()
        {
            Utils.Extend(DuoApp.RegisteredProperties, GetTrackingProperties());
        }

        /// <summary>
        /// Opt-in serialization keeps only these five JSON-mapped properties when reading or
        /// writing a record.
        /// </summary>
        [JsonObject(MemberSerialization.OptIn)]
        public class Record
        {
            [JsonProperty(PropertyName = "treated")]
            public bool Treated { get; set; }

            [JsonProperty(PropertyName = "condition")]
            public string Condition { get; set; } = ControlCondition;

            [JsonProperty(PropertyName = "contexts")]
            public HashSet<string> Contexts { get; set; } = new HashSet<string>();

            [JsonProperty(PropertyName = "destiny")]
            public string Destiny { get; set; } = ControlCondition;

            [JsonProperty(PropertyName = "eligible")]
            public bool Eligible { get; set; } = true;
        }
    }
}
