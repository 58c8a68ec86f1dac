namespace OBTAVEL.SceneManagement
{
    /// <summary>
    /// The service message line is the game's UI; nothing in this module shows one, so there is
    /// none on screen here to hide.
    /// </summary>
    public static class ServiceMessage
    {
        public static void Hide(float delay)
        {
        }
    }
}
