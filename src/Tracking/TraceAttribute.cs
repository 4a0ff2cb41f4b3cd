/*
 * Wraps each method it is applied to with step tracking: PostSharp calls OnEntry before the body,
 * OnSuccess after a normal return and OnException when the body throws. Each hook reports the
 * attribute's fixed step to the tracker held in Settings.Cnf, so the trace records Started and
 * then Finished or Failed. On failure it also logs the captured arguments with the serialized
 * settings, may start a rollback, and sends a failure notification, blocking until each finishes.
 * The nested Serializer carries the configured fields from build time to run time.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Collections.Generic;
using Newtonsoft.Json;
using PostSharp.Aspects;
using PostSharp.Serialization;
using OBRIVIA.Updater.Configuration;
using OBRIVIA.Updater.Models;

namespace OBRIVIA.Updater.Tracking
{
    [Serializer(typeof(TraceAttribute.Serializer))]
    public class TraceAttribute : OnMethodBoundaryAspect
    {
        /// <summary>
        /// Step reported to the tracker by every hook; set from the attribute argument and restored
        /// by Serializer.
        /// </summary>
        UpdaterStep _currentStep;
        /// <summary>
        /// Argument snapshot taken in OnEntry and read by GetParamsMessage only when the method
        /// throws.
        /// </summary>
        Dictionary<string, object> _parameters;

        public TraceAttribute(UpdaterStep step)
        {
            _currentStep = step;
            _parameters = new Dictionary<string, object>();
        }

        /// <summary>
        /// Used only by Serializer.CreateInstance; it leaves both fields unset until
        /// DeserializeFields fills them.
        /// </summary>
        protected TraceAttribute(PortableFormatterConstructorContext context)
        {
        }

        public override void OnEntry(MethodExecutionArgs args)
        {
            var values = args.Arguments.ToArray();
            // Pairs declared parameters with runtime values by position, so both arrays must have
            // the same order and length.
            _parameters = ObtainParameters(args.Method.GetParameters(), values);
            Settings.Cnf.Tracker.UpdateTrace(_currentStep, StepState.Started);
        }

        public override void OnSuccess(MethodExecutionArgs args)
        {
            Settings.Cnf.Tracker.UpdateTrace(_currentStep, StepState.Finished);
        }

        public override void OnException(MethodExecutionArgs args)
        {
            // The step is marked Failed first so that SendFailedAsync, which reports the last
            // failed step from the tracker, finds this one.
            Settings.Cnf.Tracker.UpdateTrace(_currentStep, StepState.Failed);
            string settings = JsonConvert.SerializeObject(Settings.Cnf);
            Settings.Cnf.Tracker.LogError(args.Exception, args.Method.Name, _currentStep.GetDescription(), GetParamsMessage(), settings);

            // Wait blocks here because the hook is synchronous, so the rollback completes before
            // the failure notification is sent.
            if (RollbackRequired())
            {
                Settings.Cnf.Actions.RollbackOperation(UpdaterOperation.None, UpdaterErrorCode.UNKNOWN).Wait();
            }

            Settings.Cnf.Tracker.SendFailedAsync(Settings.Cnf.ProjectName, Settings.Cnf.CallingApp.Context, Settings.Cnf.Action, Settings.Cnf.Operation, args.Exception, Settings.Cnf.StartedAt).Wait();
        }

        /// <summary>
        /// Gives Undefined when no snapshot exists and None when no arguments were captured;
        /// otherwise each argument goes on its own line, e.g. path and retries give "\n - path =
        /// x\n - retries = 3".
        /// </summary>
        string GetParamsMessage()
        {
            if (_parameters == null)
            {
                return "Undefined";
            }
            else if (_parameters.Count() == 0)
            {
                return "None";
            }
            else
            {
                return "\n - " + string.Join("\n - ", _parameters.Select(p => (string)$"{p.Key} = {p.Value}"));
            }
        }

        /// <summary>
        /// No rollback is started while the whole operation is already a rollback or the failing
        /// step is one of the four rollback steps, so a failed rollback does not trigger another
        /// rollback.
        /// </summary>
        bool RollbackRequired()
        {
            if (Settings.Cnf.Operation == UpdaterOperation.Rollback)
            {
                return false;
            }

            if (_currentStep == UpdaterStep.RollbackDatabases ||
                _currentStep == UpdaterStep.RollbackPackages ||
                _currentStep == UpdaterStep.RollbackApplication ||
                _currentStep == UpdaterStep.RollbackAppSettings)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Values whose runtime type's namespace contains Microsoft.Web.Administration are left
        /// out. Class instances from namespaces not starting with System are stored as JSON
        /// strings; everything else, including null, strings and value types, is stored as the
        /// object itself.
        /// </summary>
        static Dictionary<string, object> ObtainParameters(ParameterInfo[] parameters, object[] parametersValues)
        {
            var strParams = new Dictionary<string, object>();

            int i = 0;
            foreach (var param in parameters)
            {
                var value = parametersValues[i++];
                var valueType = value?.GetType();
                if (param.Name != null &&
                    (valueType?.Namespace == null || !valueType.Namespace.Contains("Microsoft.Web.Administration")))
                {
                    if (valueType != null && valueType.IsClass && valueType.Namespace != null && !valueType.Namespace.StartsWith("System"))
                    {
                        strParams.Add(param.Name, JsonConvert.SerializeObject(value));
                    }
                    else
                    {
                        strParams.Add(param.Name, value);
                    }
                }
            }

            return strParams;
        }

        /// <summary>
        /// PostSharp keeps configured aspect instances from build time and rebuilds them at run
        /// time; both fields are written and read by name under the attribute's full type name, and
        /// CreateInstance uses the context constructor so that DeserializeFields alone sets them.
        /// </summary>
        public class Serializer : ReferenceTypeSerializer
        {
            public override void SerializeObject(object obj, IArgumentsWriter constructorArguments, IArgumentsWriter initializationArguments)
            {
                var attribute = (TraceAttribute)obj;

                initializationArguments.SetValue("_currentStep", attribute._currentStep, typeof(TraceAttribute).FullName);
                initializationArguments.SetValue("_parameters", attribute._parameters, typeof(TraceAttribute).FullName);
            }

            public override void DeserializeFields(object obj, IArgumentsReader initializationArguments)
            {
                var attribute = (TraceAttribute)obj;

                attribute._currentStep = initializationArguments.GetValue<UpdaterStep>("_currentStep", typeof(TraceAttribute).FullName);
                attribute._parameters = initializationArguments.GetValue<Dictionary<string, object>>("_parameters", typeof(TraceAttribute).FullName);
            }

            public override object CreateInstance(Type type, IArgumentsReader constructorArguments)
            {
                return new TraceAttribute((PortableFormatterConstructorContext)null);
            }
        }
    }
}
