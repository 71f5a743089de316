// Stand-in for the maker's ToolboxOne host: does its part for the Maps tool and no more.
// "ToolboxOne Digitizer -t Maps [options]": parses the options, runs the tool and exits with its return code.
using System;
using System.Linq;
using CommandLineLocal;
using Digitizer.MapsTool;
using DigitizerTools.Common;
using NLog;

namespace ToolboxOne
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            LogManager.Setup().LoadConfiguration(builder => builder.ForLogger().FilterMinLevel(LogLevel.Info).WriteToConsole("${level:uppercase=true}: ${message}"));
            if (args.Length < 3 || args[0] != "Digitizer" || args[1] != "-t" || args[2] != "Maps")
            {
                Console.WriteLine("Usage: ToolboxOne Digitizer -t Maps [options]");
                return (int)FirmwareErrorCodes.WrongInputParameters;
            }

            var tool = new MapsToolExecutor();
            var options = new MapsToolOption();
            string[] toolArgs = args.Skip(3).ToArray();
            string error = toolArgs.Contains("--help") ? string.Empty : Parser.ParseArguments(toolArgs, options);
            if (error != null)
            {
                Console.WriteLine(error);
                Console.WriteLine($"{tool.ToolDescription} (author: {tool.Author()})");
                Console.WriteLine(options.SpecificHelp);
                return (int)FirmwareErrorCodes.WrongInputParameters;
            }

            return tool.Run(options);
        }
    }
}
