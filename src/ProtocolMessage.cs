/*
 * Message numbers: requests run from 1 to 23, replies from 101 to 105, and extensions are 200 and
 * 201. Members without a value count up from the one before, e.g. Stat is 17.
 */
using System;

internal enum ProtocolMessage
{
	Init = 1,
	Version,
	Open,
	Close,
	Read,
	Write,
	LStat,
	FStat,
	SetStat,
	FSetStat,
	OpenDir,
	ReadDir,
	Remove,
	MkDir,
	RmDir,
	RealPath,
	Stat,
	Rename,
	ReadLink,
	Symlink,
	Link,
	Block,
	Unblock,
	Status = 101,
	Handle,
	Data,
	Name,
	Attrs,
	Extended = 200,
	ExtendedReply
}
