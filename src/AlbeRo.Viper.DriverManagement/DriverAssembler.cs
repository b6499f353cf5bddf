using System.Collections.Generic;
using System.Linq;
using AlbeRo.Viper.DriverInterface.Driver;

namespace AlbeRo.Viper.DriverManagement
{
    /// <summary>
    /// Discovers the settings (inputs) a driver offers.
    /// </summary>
    public class DriverAssembler
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="DriverAssembler"/> class.
        /// </summary>
        public DriverAssembler()
        {
        }

        /// <summary>
        /// Gets the inputs of a driver, after completing it once (settings linked to their operations,
        /// defaults filled in). The inputs are the driver's own objects, so values set on them are the job's.
        /// </summary>
        /// <param name="driver">The driver.</param>
        /// <returns>Its inputs; an empty list for no driver.</returns>
        public List<DriverInput> GetInputsFromDriver(IDriver driver)
        {
            // With no driver or no inputs, an empty list is returned and InitOnce is not called.
            if (driver == null || driver.Inputs == null)
            {
                return new List<DriverInput>();
            }

            // This runs before the inputs are read, so they come back linked and with their
            // defaults filled in.
            driver.InitOnce();
            // Only the list is new. Its items are the driver's own input objects.
            return driver.Inputs.ToList();
        }
    }
}
