/*
 * Maps app programs to cloud program models, copying each program's native environment id and its
 * index narrowed to short.
 */
using System.Collections.Generic;
using Model;
using ReSound.XPlatform.CloudCommonData.Models;

namespace Cloud
{
    public static class IProgramExtensions
    {
        public static IEnumerable<AppProgramDataModel> ToAppPrograms(this IEnumerable<IProgram> programs)
        {
            // As an iterator this runs lazily, so the null check happens on enumeration and yields
            // an empty sequence.
            if (programs == null) yield break;

            foreach (var program in programs)
            {
                yield return new AppProgramDataModel { ProgramEnvironmentId = program.NativeEnvironmentId, ProgramIndex = (short)program.Index };
            }
        }
    }
}
