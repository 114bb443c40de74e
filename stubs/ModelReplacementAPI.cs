// Stand-in for the model replacement API mod (a small working replacement): a body component on the
// player that builds its model and shadow, hides the player's own model and follows the player.
using System;
using System.Collections.Generic;
using GameNetcodeStuff;
using UnityEngine;
using Object = UnityEngine.Object;

namespace ModelReplacement
{
    public abstract class BodyReplacementBase : MonoBehaviour
    {
        public GameObject replacementModel, replacementModelShadow;
        public PlayerControllerB controller;
        protected abstract GameObject LoadAssetsAndReturnModel();
        internal void Wear(PlayerControllerB player)
        {
            controller = player;
            var model = LoadAssetsAndReturnModel();
            replacementModel = Instantiate(model);
            replacementModelShadow = Instantiate(model);
            player.thisPlayerModel.enabled = false;
        }
        public virtual void LateUpdate()
        {
            foreach (var model in new[] { replacementModel, replacementModelShadow })
                model.transform.SetPositionAndRotation(controller.transform.position, controller.transform.rotation);
        }
        void OnDestroy()
        {
            Destroy(replacementModel);
            Destroy(replacementModelShadow);
            if (controller != null) controller.thisPlayerModel.enabled = true;
        }
    }

    public static class ModelReplacementAPI
    {
        static readonly HashSet<Type> exceptions = new(); // bodies that no other replacement overrides
        public static void RegisterModelReplacementException(Type type) => exceptions.Add(type);
        public static bool GetPlayerModelReplacement(PlayerControllerB player, out BodyReplacementBase body) =>
            (body = player.gameObject.GetComponentInChildren<BodyReplacementBase>()) != null;
        public static void SetPlayerModelReplacement(PlayerControllerB player, Type type)
        {
            if (GetPlayerModelReplacement(player, out var current))
            {
                if (current.GetType() == type) return;
                Object.Destroy(current);
            }
            ((BodyReplacementBase)player.gameObject.AddComponent(type)).Wear(player);
        }
        public static void RemovePlayerModelReplacement(PlayerControllerB player)
        {
            if (GetPlayerModelReplacement(player, out var body)) Object.Destroy(body);
        }
    }
}
