/*
 * Prints where the settings file and .swivel folder are, stores each key=value argument in the
 * loaded settings, saves only if one was stored, then lists all settings and where server.xml is.
 */
using System;
using com.cydalix.adagent.utils;

namespace com.cydalix.adagent.example
{
    public class Program
    {
        public static void Main(string[] args)
        {
            Console.WriteLine("Settings file: " + Utilities.GetLocationOfSettingsProperties());
            Console.WriteLine(".swivel folder: " + Utilities.GetLocationOfDotSwivel());

            var settings = Utilities.LoadSettings();

            // Each argument key=value is split at the first '=' only, as the settings file is
            var changed = false;
            foreach (var arg in args)
            {
                var split = arg.Split(new[] { '=' }, 2);
                // With no '=' Split gives one part, so the argument is skipped, while "port="
                // still gives two parts and stores an empty value.
                if (split.Length < 2)
                {
                    Console.WriteLine("Skipped, not key=value: " + arg);
                    continue;
                }
                settings[split[0]] = split[1];
                changed = true;
            }
            if (changed)
                Utilities.SaveSettings(settings);

            foreach (var kvp in settings)
            {
                Console.WriteLine(kvp.Key + "=" + kvp.Value);
            }

            // An empty path makes the lookup search by itself, and on failure path holds the
            // reason.
            var path = "";
            if (Utilities.GetLocationOfTomcatServerXML(ref path))
                Console.WriteLine("server.xml: " + path);
            else
                Console.WriteLine("Tomcat not found: " + path);
        }
    }
}
