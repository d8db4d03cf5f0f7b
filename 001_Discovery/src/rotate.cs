using UnityEngine;

public class rotate : MonoBehaviour
{

    private float y = 0 ;

    // Start is called once before the first execution of Update after the MonoBehaviour is created
    void Start()
    {
        
    }

    // Update is called once per frame
    void Update()
    {

        this.transform.localRotation = Quaternion.Euler(0, y, 0);
        // Turns 0.1 degrees per frame about local Y, so the speed follows frame rate.
        y = y + 0.1f;
    }
}
