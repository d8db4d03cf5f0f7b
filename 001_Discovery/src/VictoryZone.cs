/*
 * Ends the level the first time a Player-tagged collider enters this trigger. It freezes the
 * player, stops the timer, adds base and time bonus points to GameHUDController, and tells
 * CanvasGameHUDController that the goal was reached.
 */
using UnityEngine;

public class VictoryZone : MonoBehaviour
{
    [Header("Settings")]
    [Tooltip("Base score awarded for finishing the level.")]
    public int levelCompleteBonus = 500;
    
    [Tooltip("Points awarded per remaining second on the clock.")]
    public int pointsPerRemainingSecond = 5;
    
    private bool hasFinished = false;

    private void OnTriggerEnter(Collider other)
    {
        // After the first finish, later trigger entries are ignored.
        if (hasFinished) return;

        if (other.CompareTag("Player"))
        {
            hasFinished = true;
            TriggerVictory(other.gameObject);
        }
    }

    private void TriggerVictory(GameObject player)
    {
        Debug.Log("Victory Zone Reached!");

        // Disable player collider
        CharacterController cc = player.GetComponent<CharacterController>();
        // Turning off the CharacterController and the traversal script stops the player from
        // moving past the goal.
        if (cc != null) cc.enabled = false;

        // Disable script
        var pController = player.GetComponent<PlayerTraversalController>();
        if (pController != null) pController.enabled = false;

        // Calculate time bonus and stop timer
        int timeBonus = 0;
        if (GameHUDController.Instance != null)
        {
            GameHUDController.Instance.StopTimer(); // Ensure time stops
            float remainingTime = GameHUDController.Instance.GetRemainingTime();
            // Whole seconds only: 42.7 s remaining at 5 points gives 42 × 5 = 210, and 710 is
            // added with the 500 base.
            timeBonus = Mathf.FloorToInt(remainingTime) * pointsPerRemainingSecond;
            GameHUDController.Instance.AddRankPoints(levelCompleteBonus + timeBonus);
        }

        // The uGUI HUD stops its own timer at the finish line.
        if (CanvasGameHUDController.Instance != null) CanvasGameHUDController.Instance.NotifyGoalReached();

        // Without a GameHUDController instance, no points are added and the time bonus logged is
        // 0.
        Debug.Log($"LEVEL COMPLETE! Base Bonus: {levelCompleteBonus} | Time Bonus: {timeBonus}");
    }
}
