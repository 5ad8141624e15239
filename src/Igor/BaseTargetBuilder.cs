/*
 * Shared base for platform builders: default entry points that only print the completion line,
 * clean routines that empty the cache and output folders, and pre/post hooks that run user command
 * steps by name. Each clean routine runs the pre-clean hook, deletes folders, runs the post-clean
 * hook and prints completion. The clean hooks share static counters, so each runs once however
 * many clean calls or builder instances follow.
 */
using System;
using System.IO;

namespace Igor
{
	abstract class BaseTargetBuilder : BaseBuilder
	{
		/// <summary>
		/// Static, so shared by every builder. Each is set to 1 after its hook's first run and is
		/// never reset here.
		/// </summary>
		private static int PreCleanStepCount;
		private static int PostCleanStepCount;

		/// <summary>
		/// Abstract, so each target decides whether it needs local settings.
		/// </summary>
		public abstract bool RequiresLocalSettings();

		public virtual void Clean()
		{
			PreCleanStep();
			CleanCacheDirectory(null);
			CleanOutputDirectory();
			PostCleanStep();
			Console.WriteLine("Igor complete.");
		}

		/// <summary>
		/// Empties the project cache folder, or subdir inside it. A relative cache name is resolved
		/// under asset_compiler_cache_directory. If emptying fails, an IDE error is printed and
		/// Program.Exit(-1) is called.
		/// </summary>
		private void CleanCacheDirectory(string subdir)
		{
			string cacheFolder = BuildEnv.Macros["project_cache_directory_name"] as string;
			if (!Path.IsPathRooted(cacheFolder))
			{
				cacheFolder = Path.Combine(
						BuildEnv.Macros["asset_compiler_cache_directory"] as string,
						cacheFolder);
			}
			if (subdir != null) cacheFolder = Path.Combine(cacheFolder, subdir);

			Console.Out.WriteLine("Cleaning {0}", cacheFolder);
			if (!Utils.CleanDirectory(cacheFolder))
			{
				Console.Out.WriteLine(Program.IDEErrorString + "Cache directory \"{0}\" could not be deleted, perhaps a process is locking the directory? Please try again.", cacheFolder);
				Program.Exit(-1);
			}
		}

		private void CleanOutputDirectory()
		{
			string outFolder = BuildEnv.GetVariable("outputFolder");
			if (!Utils.CleanDirectory(outFolder))
			{
				Console.Out.WriteLine(Program.IDEErrorString + "Output folder \"{0}\" could not be deleted, perhaps a process is locking the directory? Please try again.", outFolder);
				Program.Exit(-1);
			}
		}

		public virtual void CleanCode()
		{
			PreCleanStep();
			// Code clean empties only <project>/<config>/Scripts in the cache.
			CleanCacheDirectory(Path.Combine(BuildEnv.Macros["project_name"] as string, Program.Config, "Scripts"));
			CleanOutputDirectory();
			PostCleanStep();
			Console.WriteLine("Igor complete.");
		}

		public virtual void CleanGraphics()
		{
			PreCleanStep();
			// Graphics clean empties the shader, sprite and texture caches of the current config.
			CleanCacheDirectory(Path.Combine(BuildEnv.Macros["project_name"] as string, Program.Config, "Shader"));
			CleanCacheDirectory(Path.Combine(BuildEnv.Macros["project_name"] as string, Program.Config, "Sprite"));
			CleanCacheDirectory(Path.Combine(BuildEnv.Macros["project_name"] as string, Program.Config, "TextureGroups"));
			CleanCacheDirectory(Path.Combine(BuildEnv.Macros["project_name"] as string, Program.Config, "TexturePageEntries"));
			CleanOutputDirectory();
			PostCleanStep();
			Console.WriteLine("Igor complete.");
		}

		public virtual void CleanAudio()
		{
			PreCleanStep();
			// Audio lives under <config>/Audio, without the project name level.
			CleanCacheDirectory(Path.Combine(Program.Config, "Audio"));
			CleanOutputDirectory();
			PostCleanStep();
			Console.WriteLine("Igor complete.");
		}

		public virtual void Compile()
		{
			Console.WriteLine("Igor complete.");
		}

		public virtual void Run()
		{
			Console.WriteLine("Igor complete.");
		}

		public virtual void Stop()
		{
			Console.WriteLine("Igor complete.");
		}

		public virtual void Package()
		{
			Console.WriteLine("Igor complete.");
		}

		/// <summary>
		/// Run hooks are skipped on a rerun. Every hook prints a banner only when Verbose is above
		/// 3.
		/// </summary>
		public virtual void PreRunStep()
		{
			if (Program.IsRerun) return;

			if (Program.Verbose > 3)
			{
				Console.WriteLine("####### Pre Run Step");
			}

			Utils.RunUserCmdStep("pre_run_step");
		}

		public virtual void PostRunStep()
		{
			if (Program.IsRerun) return;

			if (Program.Verbose > 3)
			{
				Console.WriteLine("####### Post Run Step");
			}

			Utils.RunUserCmdStep("post_run_step");
		}

		public virtual void PreBuildStep()
		{
			if (Program.Verbose > 3)
			{
				Console.WriteLine("####### Pre Build Step");
			}

			Utils.RunUserCmdStep("pre_build_step");
		}

		public virtual void PostBuildStep()
		{
			if (Program.Verbose > 3)
			{
				Console.WriteLine("####### Post Build Step");
			}

			Utils.RunUserCmdStep("post_build_step");
		}

		public virtual void PrePackageStep()
		{
			if (Program.Verbose > 3)
			{
				Console.WriteLine("####### Pre Package Step");
			}

			Utils.RunUserCmdStep("pre_package_step");
		}

		public virtual void PreGradleStep()
		{
			if (Program.Verbose > 3)
			{
				Console.WriteLine("####### Pre Gradle Step");
			}

			Utils.RunUserCmdStep("pre_gradle_step");
		}

		public virtual void PostPackageStep()
		{
			if (Program.Verbose > 3)
			{
				Console.WriteLine("####### Post Package Step");
			}

			Utils.RunUserCmdStep("post_package_step");
		}

		/// <summary>
		/// Passes the remote base path along with the step name.
		/// </summary>
		public virtual void RemoteBuildStep(string _remoteBasePath)
		{
			if (Program.Verbose > 3)
			{
				Console.WriteLine("####### Remote Build Step");
			}

			Utils.RunRemoteUserCmdStep(_remoteBasePath, "remote_build_step");
		}

		/// <summary>
		/// Runs pre_clean_step only while the counter is 0, so repeated calls do nothing, as when a
		/// Clean override calls it before base.Clean.
		/// </summary>
		public virtual void PreCleanStep()
		{
			if (PreCleanStepCount == 0)
			{
				if (Program.Verbose > 3)
				{
					Console.WriteLine("####### Pre Clean Step");
				}

				Utils.RunUserCmdStep("pre_clean_step");

				++PreCleanStepCount;
			}
		}

		public virtual void PostCleanStep()
		{
			if (PostCleanStepCount == 0)
			{
				if (Program.Verbose > 3)
				{
					Console.WriteLine("####### Post Clean Step");
				}

				Utils.RunUserCmdStep("post_clean_step");

				++PostCleanStepCount;
			}
		}
	}
}
