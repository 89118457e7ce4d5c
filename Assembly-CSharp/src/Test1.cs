/*
 * Debug keys: releasing 1 writes the focused object's mesh to Test.mc in the data folder, and
 * releasing 2 builds a new object named "1" from that file, so 2 needs a prior 1.
 */
using UnityEngine;

public class Test1 : MonoBehaviour {

	// Update is called once per frame
	void Update()
	{
		if (Input.GetKeyUp(KeyCode.Alpha1))
		{
			if (Root3D.Instance.object3DObserver.FocusedObject != null)
			{
				MeshFilter mesh = Root3D.Instance.object3DObserver.FocusedObject.GetComponent<MeshFilter>();
				Debug.Log(mesh);

				ObjExporter.MeshToFile(mesh, Application.dataPath + "/Test.mc");
			}
		}

		if (Input.GetKeyUp(KeyCode.Alpha2))
		{
			GameObject test = new GameObject("1");
			MeshFilter meshFilter = test.AddComponent<MeshFilter>();
			test.AddComponent<MeshRenderer>();
			meshFilter.mesh = ObjImporter.ImportFile(Application.dataPath + "/Test.mc");
		}
	}
}
