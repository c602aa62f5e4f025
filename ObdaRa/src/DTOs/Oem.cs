/*
 * OEM with a fixed id, code and name, plus an optional logo URL that may stay null.
 */
using System;

namespace ObdaRa.DTOs
{
    public class Oem
    {
        public Oem(Guid id, string code, string name)
        {
            Id = id;
            Code = code;
            Name = name;
        }
        
        public Guid Id { get; }
        public string Code { get; }
        public string Name { get; }
        public string? LogoUrl { get; set; }
    }
}
