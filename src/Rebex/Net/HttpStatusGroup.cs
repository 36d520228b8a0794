/*
 * HTTP status classes; the values 1 to 5 match the leading digit of 1xx to 5xx codes.
 */
namespace Rebex.Net
{
	internal enum HttpStatusGroup
	{
		None = 0,
		Information = 1,
		Success,
		Redirect,
		ClientError,
		ServerError,
		Unknown,
	}
}
