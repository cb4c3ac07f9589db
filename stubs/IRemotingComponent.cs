// Stand-in for the ML.Remoting host library: the interface of a component that the remoting host publishes.
namespace ML.Remoting
{
	public interface IRemotingComponent
	{
		bool Init(string ConfigDir);
		void UnInit();
	}
}
