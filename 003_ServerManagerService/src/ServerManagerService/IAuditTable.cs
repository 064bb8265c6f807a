/*
 * Disposable store for audit items and their comments. It can create, read, update and delete both
 * kinds. Reads take a filter and can be narrowed to a date range, and the store also gives the
 * oldest date and the last entry.
 */
using ServerManagerLibrary;
using System;
using System.Collections.Generic;

namespace ServerManagerService {
	public interface IAuditTable : IDisposable {

		string GetConnectionInformation();
		int Create(AuditItemModel model);
		void Update(AuditItemModel model);
		void Delete(int id);
		List<AuditItemModel> Read(DataTableFilterModel filterModel);
		List<AuditItemModel> Read(DataTableFilterModel filterModel, DateTime startDate, DateTime endDate);
		DateTime GetOldestDateTime();
		AuditItemModel GetLastEntry();

		int CreateComment(AuditCommentModel model);
		List<AuditCommentModel> ReadComments(int auditId);
		void UpdateComment(AuditCommentModel model);
		void DeleteComment(int id);
	}
}
