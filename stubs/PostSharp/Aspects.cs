// Stand-in for PostSharp's aspect types (PostSharp is not served here). Nothing weaves aspects:
// an attribute derived from OnMethodBoundaryAspect marks a method and runs no code around it.
using System.Reflection;

namespace PostSharp.Aspects
{
    public abstract class OnMethodBoundaryAspect : Attribute
    {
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
}

namespace PostSharp.Serialization
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class SerializerAttribute : Attribute
    {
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
