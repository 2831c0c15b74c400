/*
 * Holds one day's forecast and derives Fahrenheit from the stored Celsius value.
 */
using System;

namespace ValleBex
{
    public class WeatherForecast
    {
        public DateTime Date { get; set; }

        public int TemperatureC { get; set; }

        /// <summary>
        /// Dividing by 0.5556 and truncating gives 100 C as 32 + 179 = 211 F.
        /// </summary>
        public int TemperatureF => 32 + (int)(TemperatureC / 0.5556);

        public string Summary { get; set; }
    }
}
