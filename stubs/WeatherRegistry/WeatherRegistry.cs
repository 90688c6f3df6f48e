// Stand-in for the WeatherRegistry mod: its own names for the weathers, "Clear" for none.
using System.Text.RegularExpressions;
using BepInEx;

namespace WeatherRegistry
{
    [BepInPlugin("mrov.WeatherRegistry", "WeatherRegistry", "1.0.0")]
    public class WeatherRegistryPlugin : BaseUnityPlugin
    {
        public override string ToString() => "WeatherRegistry";
    }

    public static class WeatherManager
    {
        // "DustClouds" reads "Dust Clouds".
        public static string GetCurrentWeatherName(SelectableLevel level, bool ignoreOverride = false) =>
            level.currentWeather == LevelWeatherType.None ? "Clear" : Regex.Replace(level.currentWeather.ToString(), "(?<=[a-z])(?=[A-Z])", " ");
    }
}
