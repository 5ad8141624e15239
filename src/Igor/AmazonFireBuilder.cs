/*
 * Builds the machine type name and the command-line argument string for the Amazon Fire target.
 * The YYC runtime selects the "llvm-android" machine type and passes an LLVM source folder under
 * runtimeLocation. Any other runtime uses "android" with the /studio and /cvm flags. The paths and
 * folders come from BuildEnv variables and macros.
 */
using System.IO;

namespace Igor
{
    internal class AmazonFireBuilder : AndroidBuilder
    {
        /// <summary>
        /// The instance method reads Program.Runtime, while the static GetBuildOptions below takes
        /// the runtime as a parameter and repeats the same choice.
        /// </summary>
        public override string MachineTypeName()
        {
            string machinetypename = "android";

            // YYC Builds
            if (Program.Runtime == "YYC")
            {
                machinetypename = "llvm-android";
            }
            return machinetypename;
        }

        public AmazonFireBuilder() 
        {
            mOptionTarget = "amazonfire";
            mPreferenceTarget = "Amazon Fire";
            mRunnerTarget = "AmazonFire";
        }

        public static string GetBuildOptions(string active_config, string runtime)
        {
            string cfg = string.Format("/cfg=\"{0}\"", active_config);

            string machinetypename = "android";

            // YYC Builds
            if (runtime == "YYC")
            {
                machinetypename = "llvm-android";
            }

            string tgt = string.Format("/m={1} /tgt={0}", Targets.TargetMask["amazonfire"], machinetypename);
            if (runtime == "YYC")
            {
                tgt += string.Format(" /llvmSource=\"{0}/yyc/\" ", BuildEnv.variables["runtimeLocation"]);
            }
            else
            {
                tgt += " /studio ";
            }

            string functionsUsedFile = Path.Combine(BuildEnv.Macros["project_cache_directory_name"] as string, "functionsUsed.txt");
            string baseproject = Path.Combine(BuildEnv.GetVariable("runtimeLocation"), "BaseProject", "BaseProject.yyp");

            string outputFolder = BuildEnv.GetVariable("outputFolder");

            string argString = $"{Program.CommonBuildOptions} {tgt} /nodnd {cfg} /fU=\"{functionsUsedFile}\" /o=\"{outputFolder}\" /optionsini=\"{Path.Combine(outputFolder, "options.ini")}\" ";

            if (runtime != "YYC")
            {
                argString += " /cvm ";
            }

            // The project path is appended last, after every option, so it ends the argument
            // string.
            argString += $"/baseproject=\"{baseproject}\" \"{BuildEnv.GetVariable("projectPath")}\"";

            return argString;
        }
    }
}
