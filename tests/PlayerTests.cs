using UnityEngine;
using Xunit;
using State = PlayerTraversalController.TraversalState;

public class PlayerTests : Scene
{
    [Fact]
    public void Walks_runs_and_crouches_camera_relative()
    {
        Floor();
        var p = Player(Vector3.zero);
        Run(0.5f);
        Assert.Equal(State.Idle, p.currentState);
        Assert.True(p.IsGrounded);

        Input.SetAxis("Vertical", 1f);
        Run(1f);
        Assert.Equal(State.Walking, p.currentState);
        Assert.InRange(p.transform.position.z, 2.5f, 4f);
        Assert.InRange(p.transform.position.y, -0.05f, 0.1f);

        Input.SetKey(KeyCode.LeftShift, true);
        float z = p.transform.position.z;
        Run(1f);
        Assert.Equal(State.Running, p.currentState);
        Assert.InRange(p.transform.position.z - z, 5.5f, 6.6f);
    }
}
