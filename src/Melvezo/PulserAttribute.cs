/*
 * Marker attribute for properties and fields that carries no data.
 */
using System;

namespace Melvezo
{
    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
    public class PulserAttribute : Attribute
    {
        public PulserAttribute()
        {
        }
    }
}
