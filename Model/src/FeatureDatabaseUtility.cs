using System.Collections.Generic;
using System.Linq;

namespace Model
{
    public static class FeatureDatabaseUtility
    {
        #region P5 Teams implementation
        /// <summary>
        /// Convert from Unified ProgramEnvironment ID's to P5 CyveZo ProgramEnvironment ID's.
        /// </summary>
        /// <param name="unifiedEnvironmentId">this is the activity id</param>
        /// <returns>P5 program environment id</returns>
        public static uint ConvertProgramEnvironmentIdFromUnifiedToP5CyveZo(uint unifiedEnvironmentId)
        {
            // An id that has no case is returned unchanged.
            uint environmentId = unifiedEnvironmentId;
            switch (unifiedEnvironmentId)
            {
                /* Unified */
                case 1:
                    environmentId = 1;
                    break;
                case 2:
                    environmentId = 2;
                    break;
                case 3:
                    environmentId = 4;
                    break;
                case 4:
                    environmentId = 524288;
                    break;
                case 5:
                    environmentId = 32;
                    break;
                case 6:
                    environmentId = 256;
                    break;
                case 7:
                    environmentId = 128;
                    break;
                case 8:
                    environmentId = 2048;
                    break;
                case 9:
                    environmentId = 1024;
                    break;

                // Several unified ids map to the same value: 2, 12 and 52 all become 2, and 5,
                // 100, 110 and 111 all become 32.
                case 12:
                    environmentId = 2;
                    break;
                case 50:
                    environmentId = 8;
                    break;
                case 51:
                    environmentId = 16;
                    break;
                case 52:
                    environmentId = 2;
                    break;
                case 100:
                    environmentId = 32;
                    break;
                case 110:
                case 111:
                    environmentId = 32;
                    break;
            }
            return environmentId;
        }

        /// <summary>
        /// Convert list from Unified ProgramEnvironment ID's to P5 CyveZo ProgramEnvironment ID's.
        /// </summary>
        /// <param name="unifiedEnvironmentIds">this is the list of activity id</param>
        /// <returns>List of P5 program environment id</returns>
        public static List<uint> ConvertProgramEnvironmentIdsFromUnifiedToP5CyveZo(List<uint> unifiedEnvironmentIds)
        {
            var convertedList = new List<uint>();
            if (unifiedEnvironmentIds != null)
            {
                foreach (var id in unifiedEnvironmentIds)
                {
                    convertedList.Add(ConvertProgramEnvironmentIdFromUnifiedToP5CyveZo(id));
                }
            }
            // Because several inputs share a target, duplicates are removed with the first
            // occurrence kept in order. A null list gives an empty list.
            return convertedList.Distinct().ToList();
        }
        #endregion P5 TEAMS converter

        #region D1 Teams implementation
        /// <summary>
        /// Convert from Unified ProgramEnvironment ID's to D1 Diamond.
        /// </summary>
        /// <param name="unifiedEnvironmentId">this is the activity id</param>
        /// <returns>D1 program environment id</returns>
        public static uint ConvertProgramEnvironmentIdFromUnifiedToD1(uint unifiedEnvironmentId)
        {
            uint environmentId = unifiedEnvironmentId;
            switch (unifiedEnvironmentId)
            {
                /* Unified */
                case 1:
                case 2:
                case 3:
                case 4:
                case 5:
                case 6:
                case 7:
                case 8:
                case 9:
                case 12:
                    break;

                case 50:
                    environmentId = 3;
                    break;
                case 51:
                    environmentId = 4;
                    break;
                case 52:
                    environmentId = 12;
                    break;
                case 100:
                    environmentId = 5;
                    break;
                // Ids 110 and 111 both map to 10.
                case 110:
                case 111:
                    environmentId = 10;
                    break;
            }
            return environmentId;
        }

        /// <summary>
        /// Convert list from Unified ProgramEnvironment ID's to D1 Diamond.
        /// </summary>
        /// <param name="unifiedEnvironmentIds">this is the list of activity id</param>
        /// <returns>List of D1 program environment id</returns>
        public static List<uint> ConvertProgramEnvironmentIdsFromUnifiedToD1(List<uint> unifiedEnvironmentIds)
        {
            var convertedList = new List<uint>();
            if (unifiedEnvironmentIds != null)
            {
                foreach (var id in unifiedEnvironmentIds)
                {
                    convertedList.Add(ConvertProgramEnvironmentIdFromUnifiedToD1(id));
                }
            }
            // Duplicates are removed after conversion, so the result can be shorter than the
            // input. A null list gives an empty list.
            return convertedList.Distinct().ToList();
        }
        #endregion D1 TEAMS converter
    }
}
