/// <summary>
/// The game's events that MiracleDownManager.Unity2Java_SDKBreakPoint reports to the activity.
/// </summary>
public enum GamePoint_SdkCall
{
    Game_Start,
    Game_Check_Update,
    Game_Check_Update_Fail,
    Game_Start_Update,
    Game_End_Update,
    Game_Get_Announcement,
}
