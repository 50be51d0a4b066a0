/*
 * Reads the JSON package on a remote service request status model to get its questionnaire and
 * creation time. GetQuestionnaire finds the questionnaire payload through the package metadata's
 * payload assignments and deserializes it. It then appends any separate free-text answer as an
 * extra question. Each method deserializes the package on its own.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using ReSound.XPlatform.CloudAgentMobile.Models;
using ReSound.XPlatform.CloudCommonData;
using ReSound.XPlatform.CloudCommonData.Models;
using ReSound.XPlatform.CommonDataFormatAPI.Models;

namespace Cloud
{
	public static class RemoteServiceRequestMobileStatusModelExtensions
	{
		// This is a hack that builds a QuestionnaireInfo from the CDF format of the StatusModel.
		public static RSRQuestionnaireInfo GetQuestionnaire(this RemoteServiceRequestMobileStatusModel model)
		{
			// A missing or whitespace-only package means there is no questionnaire, and the method
			// returns null.
			if (string.IsNullOrWhiteSpace(model.RSRPackage))
				return null;

			var cdfPackage = JsonConvert.DeserializeObject<PackageData>(model.RSRPackage);

			// Only the first assignment of the questionnaire type counts, and without one the
			// method returns null.
			var questionnaireIndex = cdfPackage.Metadata.PayloadAssignments.FirstOrDefault(x => x.PayLoadType == RemotePackageAssignmentType.RemoteServiceRequestQuestionnaireContainer);
			if (questionnaireIndex == null)
				return null;

			// ContainerIndex points into PayloadDataCollection, and the raw data at that slot is
			// itself JSON for the questionnaire.
			var mobileQuestionnaire = JsonConvert.DeserializeObject<RSRQuestionnaireInfo>(cdfPackage.PayloadDataCollection[questionnaireIndex.ContainerIndex].RawData);

			// Find out if there is a other answer and add that to the questionnaire
			var otherAnswerIndex = cdfPackage.Metadata.PayloadAssignments.FirstOrDefault(x => x.PayLoadType == RemotePackageAssignmentType.RemoteServiceRequestOtherAnswer);
			if (otherAnswerIndex != null)
			{
				var otherAnswer = cdfPackage.PayloadDataCollection[otherAnswerIndex.ContainerIndex].RawData;
				// The free text goes at the end of Questions as a question titled by the
				// "ROSOtherAnswerTitle" key, holding one selected Custom answer.
				mobileQuestionnaire.Questions.Add(new RSRQuestionnaireQuestionInfo()
				{
					TitleId = "ROSOtherAnswerTitle",
					Answers =
						new List<RSRQuestionnaireQuestionAnswerInfo>
						{
							new RSRQuestionnaireQuestionAnswerInfo()
							{
								AnswerType =
									RSRQuestionnaireQuestionAnswerType.Custom,
								IsSelectedAnswer = true,
								OtherAnswer = otherAnswer
							}
						}
				});
			}
			return mobileQuestionnaire;
		}

		public static DateTimeOffset GetCreationTime(this RemoteServiceRequestMobileStatusModel model)
		{
			// DateTimeOffset.MinValue stands for "no package", since the return type cannot be
			// null.
			if (string.IsNullOrWhiteSpace(model.RSRPackage))
				return DateTimeOffset.MinValue;
			var cdfPackage = JsonConvert.DeserializeObject<PackageData>(model.RSRPackage);
			return cdfPackage.Metadata.PackageInformation.CreationTime;
		}
	}
}
