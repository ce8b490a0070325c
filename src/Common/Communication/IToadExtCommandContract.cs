using System.ServiceModel;

namespace Torritix.Common.Communication
{
	/// <summary>
	/// The Toad app's external command service.
	/// </summary>
	[ServiceContract]
	public interface IToadExtCommandContract
	{
		/// <summary>
		/// Returns whether the app carried the command out.
		/// </summary>
		[OperationContract]
		bool ExecuteCommand(string sCommand);
	}
}
