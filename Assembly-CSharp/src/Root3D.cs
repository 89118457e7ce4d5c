/// <summary>
/// The 3D view's root, with the observer that knows which object has the focus.
/// </summary>
public class Root3D : SingletonBase<Root3D>
{
    public Object3DObserver object3DObserver = new Object3DObserver();
}
