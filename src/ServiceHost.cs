using System;
using System.Threading.Tasks;

/// <summary>
/// The services a record processor sets up for one connection: the reader, the writer and the
/// handshake session. Closing the host closes them in that order.
/// </summary>
internal class ServiceHost : IClosable
{
	public ServiceHost(IAsyncReader primaryService, IAsyncWriter secondaryService, IHandshakeSession tertiaryService)
	{
		PrimaryService = primaryService;
		SecondaryService = secondaryService;
		TertiaryService = tertiaryService;
	}

	public IAsyncReader PrimaryService { get; private set; }

	public IAsyncWriter SecondaryService { get; private set; }

	public IHandshakeSession TertiaryService { get; private set; }

	/// <summary>
	/// Each close is swallowed, so one failure does not keep the later services open.
	/// </summary>
	public async Task CloseAsync()
	{
		await TaskExtensions2.ConfigureAwait(DelegateExtensions.SwallowAsync(new Func<Task>(PrimaryService.CloseAsync)), false);
		await TaskExtensions2.ConfigureAwait(DelegateExtensions.SwallowAsync(new Func<Task>(SecondaryService.CloseAsync)), false);
		await TaskExtensions2.ConfigureAwait(DelegateExtensions.SwallowAsync(new Func<Task>(TertiaryService.CloseAsync)), false);
	}
}
