/*
 * Holds exactly one of typed data, an ErrorResult or None; reading Data or Error in the wrong case
 * throws.
 */
using OneOf;
using OneOf.Types;

namespace ObdaRa.Internal.Rest
{
    [GenerateOneOf]
    internal partial class RestContent<T> : OneOfBase<T, ErrorResult, None>
    {
        public bool IsData => IsT0;
        public bool IsError => IsT1;
        public bool IsNone => IsT2;

        public T Data => AsT0;
        public ErrorResult Error => AsT1;
    }
}
