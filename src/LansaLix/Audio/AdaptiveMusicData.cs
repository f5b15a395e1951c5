/*
 * Static, writable tuning values read by AdaptiveCombatMusicDriver: the boss, mid and low
 * intensity levels and the room and tower-HP windows that raise intensity to mid.
 */
namespace LansaLix.Audio
{
    public class AdaptiveMusicData
    {
        public AdaptiveMusicData() { 
        }

        public static int IntensityLevel_BossPresent = 100;
        public static int HighIntensityFloorWindow = 1;
        public static int HighIntensityTowerHpWindow = 5;
        public static int Intensity_HIGH = 85;
        public static int Intensity_MID = 50;
        public static int Intensity_LOW = 25;
    }

}
