/*
 * Lets an edit session be submitted fluently: it passes the session and credentials to the
 * operation service's SubmitChanges and returns what that call returns.
 */
using Resto.Front.Api;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Editors;

namespace Plugin.EvbeNor.App.Extensions
{
	public static class EditSessionExtensions
	{
		public static ISubmittedEntities SubmitChanges(this IEditSession editSession, IOperationService operationService, ICredentials credentials)
			=> operationService.SubmitChanges(editSession, credentials);
	}
}
