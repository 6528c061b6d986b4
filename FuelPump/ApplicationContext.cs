/*
 * The one application context: the vendor id the game gave when it initialized.
 */
using System;

namespace FuelPump
{
    public class ApplicationContext : IApplicationContext
    {
        public String VendorId { get; set; }
    }
}
