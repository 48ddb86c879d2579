/*
 * Lists, saves and deletes rules by id, and checks whether a rule already exists.
 */
using System.Collections.Generic;

namespace NotificationViewer.Services
{
	public interface IRuleProvider
	{
		List<RuleData> GetAllRules();
		void SaveRule(RuleData ruleData);
		void DeleteRule(string ruleId);

		bool RuleExists(RuleData ruleData);
	}
}
