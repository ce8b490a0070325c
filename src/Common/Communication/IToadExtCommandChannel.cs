using System.ServiceModel;

namespace Torritix.Common.Communication
{
	/// <summary>
	/// The client proxy to the external command service: the contract and its channel together.
	/// </summary>
	public interface IToadExtCommandChannel : IToadExtCommandContract, IClientChannel
	{
	}
}
