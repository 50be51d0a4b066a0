// Stands in for the ADL.UseCases library: only UseCaseHandler.DataCaptureEnum, the environments
// and accessories that demo programs are named after. The values are the unified environment ids
// the model uses (1 to 9 for hearing environments; 110 for a spouse microphone streamer and 111
// for other streamers, as Model.Program gives them).
namespace ADL.UseCases
{
    public static class UseCaseHandler
    {
        public enum DataCaptureEnum
        {
            EnvironmentAllAround = 1,
            EnvironmentRestaurant = 2,
            EnvironmentOutdoor = 3,
            EnvironmentMusic = 4,
            EnvironmentLecture = 5,
            EnvironmentTraffic = 6,
            AccessorySpouseMic = 110,
            AccessoryStreamerTv = 111
        }
    }
}
