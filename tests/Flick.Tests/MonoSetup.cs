using System.Threading.Tasks;
using Xunit;

// Windows Forms under Mono is not safe to use from two threads at once: the tests run one by one.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
[assembly: AssemblyFixture(typeof(Flick.Tests.MonoSetup))]

namespace Flick.Tests
{
	// Mono crashes when the process makes its first timer while it shuts down, as the xunit runner
	// does after the last test; a timer made before the tests avoids that.
	public class MonoSetup
	{
		public MonoSetup()
		{
			Task.Delay(1).Wait();
		}
	}
}
