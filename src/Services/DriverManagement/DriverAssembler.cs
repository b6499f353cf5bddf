using System;
using System.Collections.Generic;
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
        /// Gets the inputs of a driver.
        /// </summary>
        /// <param name="driver">The driver.</param>
        /// <returns>Its inputs.</returns>
        public List<DriverInput> GetInputsFromDriver(IDriver driver)
        {
            throw new NotImplementedException("Issue #4: DriverAssembler.GetInputsFromDriver");
        }
    }
}
