using System.IO;
using System.Reflection;

/// <summary>
/// Holds the open robot model. The program ships one model, RobotModel.txt, as plain data.
/// </summary>
public class ModelController
{
    public RobotModel MainModel = RobotModel.Load(new StreamReader(Assembly.GetExecutingAssembly().GetManifestResourceStream("RobotModel.txt")));
}
