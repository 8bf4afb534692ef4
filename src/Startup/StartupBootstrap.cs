/*
 * Declares an empty internal class with no fields, whose public parameterless constructor does
 * nothing.
 */
namespace Startup
{
	internal class StartupBootstrap
	{
		public StartupBootstrap() {}
	}
}
