/*
 * Holds the vendor id, a settable value shared by all consumers through its singleton binding.
 */
using FuelPump.Services.ADG.Common.Model;

using System;

namespace FuelPump
{
    public interface IApplicationContext
    {
        String VendorId { get; set; }
    }
}
