using System;
using System.Collections;
using System.Collections.Generic;
using System.Net;

/// <summary>
/// Represents an entry in a <see cref="EndpointBindingCollection"/> collection
/// that binds an endpoint to a channel.
/// </summary>
public class EndpointBinding
{
	private EndPoint m_endPoint;
	private NamedItem m_channel;

	/// <summary>
	/// Gets the endpoint to which this entry applies.
	/// </summary>
	public EndPoint EndPoint {
		get { return m_endPoint; }
		private set { m_endPoint = value; }
	}

	/// <summary>
	/// Gets the channel to which this entry applies.
	/// </summary>
	public NamedItem Channel {
		get { return m_channel; }
		private set { m_channel = value; }
	}

	internal EndpointBinding(EndPoint endPoint, NamedItem channel) {
		this.EndPoint = endPoint;
		this.Channel = channel;
	}

	internal IPAddress Address {
		get { return (this.EndPoint as IPEndPoint)?.Address; }
	}

	internal int Port {
		// Non-IP endpoints report port 0, which never satisfies the port filter.
		get { return (this.EndPoint as IPEndPoint)?.Port ?? 0; }
	}
}

/// <summary>
/// Read-only collection of <see cref="EndpointBinding"/> entries.
/// </summary>
public class EndpointBindingCollection : ICollection<EndpointBinding>
{
	private readonly List<EndpointBinding> m_list;

	internal EndpointBindingCollection() {
		m_list = new List<EndpointBinding>();
	}

	internal void AddBinding(EndPoint endPoint, NamedItem channel) {
		m_list.Add(new EndpointBinding(endPoint, channel));
	}
	
	internal bool RemoveBinding(EndpointBinding entry) {
		return m_list.Remove(entry);
	}

	/// <summary>
	/// Gets the number of items in this collection.
	/// </summary>
	public int Count {
		get { return m_list.Count; }
	}

	/// <summary>
	/// Gets enumerator over this collection.
	/// </summary>
	public IEnumerator<EndpointBinding> GetEnumerator() {
		return ((IEnumerable<EndpointBinding>)m_list).GetEnumerator();
	}

	/// <summary>
	/// Filters entries that match both the address and the port of the specified endpoint.
	/// </summary>
	/// <param name="endPoint">The endpoint to filter entries. Cannot be null.</param>
	public EndpointBindingCollection FilterByEndPoint(EndPoint endPoint) {
		if (endPoint == null) {
			throw new ArgumentNullException(StringLookup.GetString(130518));
		}

		if (endPoint is IPEndPoint ipEndPoint) {
			// Address and port must both match, so an entry bound to another address on the same
			// port is not returned.
			return FilterByEndPoint(ipEndPoint.Address, ipEndPoint.Port, null);
		} else {
			// Endpoints that are not IPEndPoint have no address or port to compare, so the result
			// is always empty.
			return new EndpointBindingCollection();
		}		
	}

	/// <summary>
	/// Filters entries that belong to specified port.
	/// </summary>
	/// <param name="port">The port to filter entries. </param>
	public EndpointBindingCollection FilterByPort(int port) {
		// Valid ports are 1 to 65535; zero is rejected because the private filter treats it as no
		// port.
		if (port <= 0 || port > 65535) {
			throw ExceptionFactory.ArgumentOutOfRange(StringLookup.GetString(29679), port, StringLookup.GetString(130509));
		}

		// The address filter is null, so entries on any address match.
		return FilterByEndPoint(null, port);
	}

	/// <summary>
	/// Filters entries that belong to specified IP address.
	/// </summary>
	/// <param name="ipAddress">The IP address to filter entries. Cannot be null.</param>
	public EndpointBindingCollection FilterByAddress(IPAddress ipAddress) {
		if (ipAddress == null) {
			throw new ArgumentNullException(StringLookup.GetString(17051));
		}

		return FilterByEndPoint(ipAddress, -1);
	}

	/// <summary>
	/// Filters entries that belong to specified channel.
	/// </summary>
	/// <param name="channel">The channel to filter entries. Cannot be null.</param>
	public EndpointBindingCollection FilterByChannel(NamedItem channel) {
		if (channel == null) {
			throw new ArgumentNullException(StringLookup.GetString(130559));
		}

		return FilterByEndPoint(null, -1, channel);
	}

	/// <summary>
	/// The copy is shallow: both collections share the same EndpointBinding instances, while adding
	/// or removing in one list does not affect the other.
	/// </summary>
	internal EndpointBindingCollection Clone() {
		var clone = new EndpointBindingCollection();

		foreach (var item in m_list) {
			clone.m_list.Add(item);
		}

		return clone;
	}

	/// <summary>
	/// An entry matches when every given criterion matches; a null filter value or a port of zero
	/// or less matches any entry. The channel is compared by reference, so an equal but distinct
	/// NamedItem never matches, while the address is compared by value.
	/// </summary>
	private EndpointBindingCollection FilterByEndPoint(
		IPAddress ipAddress, int port, NamedItem filterChannel = null) {

		var result = new EndpointBindingCollection();
		
		foreach (var entry in m_list) {
			// an entry is returned when its channel, address and port all match
			if ((filterChannel == null || (object)entry.Channel == (object)filterChannel)
				&& (ipAddress == null || object.Equals(entry.Address, ipAddress))
				&& (port <= 0 || entry.Port == port)) {
				result.m_list.Add(entry);
			}
		}

		return result;
	}

	private void ReadOnlyExpected() {
		throw new NotSupportedException(StringLookup.GetString(130552));
	}

	void ICollection<EndpointBinding>.Add(EndpointBinding item) {
		ReadOnlyExpected();
	}

	void ICollection<EndpointBinding>.Clear() {
		ReadOnlyExpected();
	}

	bool ICollection<EndpointBinding>.Contains(EndpointBinding item) {
		return m_list.Contains(item);
	}

	void ICollection<EndpointBinding>.CopyTo(EndpointBinding[] array, int arrayIndex) {
		m_list.CopyTo(array, arrayIndex);
	}

	bool ICollection<EndpointBinding>.IsReadOnly {
		get { return true; }
	}

	/// <summary>
	/// This always throws, so the return is never reached.
	/// </summary>
	bool ICollection<EndpointBinding>.Remove(EndpointBinding item) {
		ReadOnlyExpected();
		return false;
	}

	IEnumerator IEnumerable.GetEnumerator() {
		return GetEnumerator();
	}
}
