// Written by hand: the members the OneOf source generator makes for [GenerateOneOf] (that generator is not used here).
using OneOf;
using OneOf.Types;

namespace OneOf
{
    [AttributeUsage(AttributeTargets.Class)]
    internal sealed class GenerateOneOfAttribute : Attribute
    {
    }
}

namespace ObdaRa.Internal.Rest
{
    internal partial class RestContent<T>
    {
        public RestContent(OneOf<T, ErrorResult, None> input) : base(input)
        {
        }

        public static implicit operator RestContent<T>(T value) => new(value);
        public static implicit operator RestContent<T>(ErrorResult value) => new(value);
        public static implicit operator RestContent<T>(None value) => new(value);
    }
}
