/*
 * Holds the details of a remote service request: dispenser message, status, id, package data, date
 * and questionnaire. The status defaults to Undefined.
 */
using System;
using ReSound.XPlatform.CloudCommonData.Models;
using Model;

namespace Cloud
{
    public class RSRDetailsInfo
    {
        public string DispenserMsg { get; set; }
        public RSRStatus Status { get; set; } = RSRStatus.Undefined;
        public string ID { get; set; }

        public string PackageData { get; set; }

        public DateTimeOffset Date { get; set; }

        public RSRQuestionnaireInfo Questionnaire { get; set; }
    }
}
