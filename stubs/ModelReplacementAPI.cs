// Stand-in for ModelReplacementAPI (meow.ModelReplacementAPI), the plug-in that draws a player who
// wears a registered suit as another model: a working replacement of the members Higgs Model calls,
// written from its callers. It does no animation retargeting and no first person view model.
using System;
using System.Collections.Generic;
using GameNetcodeStuff;
using UnityEngine;

namespace ModelReplacement
{
    public static class ModelReplacementAPI
    {
        private static readonly Dictionary<string, Type> suits = new Dictionary<string, Type>();

        public static void RegisterSuitModelReplacement(string suitNameToReplace, Type type) => suits[suitNameToReplace] = type;

        /// <summary>
        /// What the API does when the game puts a suit on a player: the earlier replacement goes,
        /// and a suit registered here adds its replacement to the player.
        /// </summary>
        public static void SetPlayerSuit(PlayerControllerB player, string suitName)
        {
            var earlier = player.GetComponent<BodyReplacementBase>();
            if (earlier != null)
            {
                UnityEngine.Object.Destroy(earlier.replacementModel);
                UnityEngine.Object.Destroy(earlier.replacementDeadBody);
                UnityEngine.Object.Destroy(earlier);
            }
            if (suits.TryGetValue(suitName, out Type type)) player.gameObject.AddComponent(type);
        }
    }

    public abstract class BodyReplacementBase : MonoBehaviour
    {
        public PlayerControllerB controller;
        public GameObject replacementModel;
        public GameObject replacementDeadBody;

        protected abstract GameObject LoadAssetsAndReturnModel();

        protected abstract void AddModelScripts();

        protected virtual void Awake()
        {
            controller = GetComponent<PlayerControllerB>();
            replacementModel = Spawn();
            AddModelScripts();
        }

        /// <summary>Keeps the model on the player; once the player is dead, makes the dead body.</summary>
        public virtual void LateUpdate()
        {
            if (!controller.isPlayerDead) Place(replacementModel);
            else if (replacementDeadBody == null) replacementDeadBody = Spawn();
        }

        private GameObject Spawn()
        {
            GameObject model = UnityEngine.Object.Instantiate(LoadAssetsAndReturnModel());
            model.SetActive(true);
            Place(model);
            return model;
        }

        // The model stands at the player, less the root offset its offset builder asks for.
        private void Place(GameObject model) =>
            model.transform.position = controller.transform.position - model.GetComponent<AvatarBodyUpdater.OffsetBuilder>().rootPositionOffset;
    }

    public class AvatarBodyUpdater
    {
        public class OffsetBuilder : MonoBehaviour
        {
            public Vector3 rootPositionOffset;
            public bool GenerateViewModel;
            public GameObject itemHolder;
        }
    }
}
