/// What the content client reports to the window while it works (any thread).
internal interface ILauncherUi
{
    void SetStatus(string text);
    void SetProgress(int value, int max, string text);
    void BeginLanes(int count);
    void SetLane(int index, string name, long done, long total);
    void EndLanes();
    void AddRow(string status, string item, string detail);
}
