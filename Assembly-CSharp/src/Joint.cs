/*
 * Holds a joint's ID together with its name, both given to the constructor.
 */
namespace Motion2
{
    public class Joint
    {
        public int id;
        public string name;

        public Joint(int id, string name)
        {
            this.id = id;
            this.name = name;
        }
    }
}
