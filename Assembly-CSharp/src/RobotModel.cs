using System.Collections.Generic;
using System.IO;

/// <summary>
/// A robot's joints: one line "id resolution" each (resolution: position steps per turn of the
/// servo, 1024 or 4096); '#' starts a comment.
/// </summary>
public class RobotModel
{
    private readonly List<int> ids = new List<int>();
    public int[] Resolutions;

    public static RobotModel Load(TextReader reader)
    {
        RobotModel model = new RobotModel();
        List<int> resolutions = new List<int>();
        string line;
        while ((line = reader.ReadLine()) != null)
        {
            string[] words = line.Split('#')[0].Split(new[] { ' ', '\t' }, System.StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 2)
            {
                model.ids.Add(int.Parse(words[0]));
                resolutions.Add(int.Parse(words[1]));
            }
        }
        model.Resolutions = resolutions.ToArray();
        return model;
    }

    public int GetJointIndex(int id)
    {
        return ids.IndexOf(id);
    }
}
