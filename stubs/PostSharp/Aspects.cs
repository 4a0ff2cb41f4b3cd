// Stand-in for PostSharp's aspect types (PostSharp is not served here). AspectInjector weaves the aspects:
// a method marked with an attribute derived from OnMethodBoundaryAspect runs through MethodBoundaryAspect,
// which calls OnEntry, then OnSuccess or OnException (and rethrows), after awaiting a returned Task.
// The serialization and diagnostics types are markers.
using System.Reflection;
using AspectInjector.Broker;

namespace PostSharp.Aspects
{
    [Injection(typeof(MethodBoundaryAspect), Inherited = true)]
    public abstract class OnMethodBoundaryAspect : Attribute
    {
        /// <summary>
        /// Unlike PostSharp's, there is no OnExit, and the args carry no ReturnValue or
        /// FlowBehavior.
        /// </summary>
        public virtual void OnEntry(MethodExecutionArgs args) { }

        public virtual void OnSuccess(MethodExecutionArgs args) { }

        public virtual void OnException(MethodExecutionArgs args) { }
    }

    public class MethodExecutionArgs(MethodBase method, object[] arguments)
    {
        public MethodBase Method { get; } = method;

        public object[] Arguments { get; } = arguments;

        public Exception? Exception { get; set; }
    }

    [Aspect(Scope.Global)]
    public sealed class MethodBoundaryAspect
    {
        [Advice(Kind.Around)]
        public object Around([Argument(Source.Target)] Func<object[], object> target, [Argument(Source.Arguments)] object[] arguments,
                              [Argument(Source.Metadata)] MethodBase method, [Argument(Source.Triggers)] Attribute[] triggers)
        {
            var aspects = triggers.OfType<OnMethodBoundaryAspect>().ToArray();
            var args = new MethodExecutionArgs(method, arguments);
            foreach (var aspect in aspects)
            {
                aspect.OnEntry(args);
            }

            object result;
            try
            {
                result = target(arguments);
            }
            catch (Exception ex)
            {
                Fail(ex, aspects, args);
                // Always rethrown, where PostSharp would let OnException change FlowBehavior to
                // swallow or replace the exception.
                throw;
            }

            if (result is Task task)
            {
                return AwaitAsync(task, aspects, args);
            }

            Succeed(aspects, args);
            return result;
        }

        static async Task AwaitAsync(Task task, OnMethodBoundaryAspect[] aspects, MethodExecutionArgs args)
        {
            try
            {
                await task;
            }
            catch (Exception ex)
            {
                Fail(ex, aspects, args);
                throw;
            }

            Succeed(aspects, args);
        }

        static void Succeed(OnMethodBoundaryAspect[] aspects, MethodExecutionArgs args)
        {
            foreach (var aspect in aspects)
            {
                aspect.OnSuccess(args);
            }
        }

        static void Fail(Exception exception, OnMethodBoundaryAspect[] aspects, MethodExecutionArgs args)
        {
            args.Exception = exception;
            foreach (var aspect in aspects)
            {
                aspect.OnException(args);
            }
        }
    }
}

namespace PostSharp.Serialization
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class SerializerAttribute : Attribute
    {
        /// <summary>
        /// The serializer type is ignored; PostSharp uses it to serialize the class.
        /// </summary>
        public SerializerAttribute(Type serializerType) { }
    }

    public sealed class PortableFormatterConstructorContext;

    public interface IArgumentsWriter
    {
        void SetValue(string name, object? value, string? scope = null);
    }

    public interface IArgumentsReader
    {
        T GetValue<T>(string name, string? scope = null);
    }

    public abstract class ReferenceTypeSerializer
    {
        public abstract object CreateInstance(Type type, IArgumentsReader constructorArguments);

        public abstract void SerializeObject(object obj, IArgumentsWriter constructorArguments, IArgumentsWriter initializationArguments);

        public abstract void DeserializeFields(object obj, IArgumentsReader initializationArguments);
    }
}

namespace PostSharp.Patterns.Diagnostics
{
    /// <summary>
    /// Markers only: unlike PostSharp's logging attributes, these add no logging.
    /// </summary>
    public sealed class LogAttribute : Attribute
    {
        public bool AttributeExclude { get; set; }
    }

    public sealed class LogExceptionAttribute : Attribute;

    public sealed class LogOperationAttribute : Attribute
    {
        public string? TaskCategory { get; set; }
    }
}
