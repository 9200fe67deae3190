/*
 * When Tab is pressed, moves UI focus from the selected Selectable to the one its navigation finds
 * below it. Nothing happens when nothing is selected or nothing lies below.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public class TabNavigator : MonoBehaviour
{
    void Update()
    {
        if (Input.GetKeyDown(KeyCode.Tab))
        {
            EventSystem current = EventSystem.current;
            // Null both when nothing is selected and when the selected object has no Selectable.
            Selectable currentSelectedObject = current.currentSelectedGameObject?.GetComponent<Selectable>();
            if (currentSelectedObject == null)
            {
                return;
            }

            // Follows the Selectable's navigation links, so the Tab order is the "down" order and
            // not the hierarchy order.
            Selectable nextSelectedObject = currentSelectedObject.FindSelectableOnDown();
            if (nextSelectedObject != null)
            {
                // Input field focus 되지 않는 버그가 있으므로 OnPointerClick 호출하여 강제로 focus 잡아줌
                InputField nextInputField = nextSelectedObject.GetComponent<InputField>();
                if (nextInputField != null)
                {
                    nextInputField.OnPointerClick(new PointerEventData(current));
                }

                current.SetSelectedGameObject(nextSelectedObject.gameObject, new BaseEventData(current));
            }
        }
    }
}
