/*
 * Drives a networked player's body from what other machines can see of it. Init picks the skin
 * child, finds its Animator and head bone, sets renderer visibility and creates a name tag for
 * remote players. It runs again whenever the Skin value changes. Update estimates velocity from
 * frame-to-frame position, feeds the animator parameters and plays footsteps by distance covered.
 * LateUpdate places the name tag and eases the head scale toward the networked value. Init must
 * run first, since Update and ApplyRenderers do nothing while pc is null.
 */
using Unity.Netcode;
using UnityEngine;
using TMPro;

namespace LorlaRia
{
    /// <summary>
    /// Anima o avatar do jogador: ativa a skin escolhida, alimenta o Animator (Gait + strafe) a
    /// partir da velocidade suavizada, toca os passos e mostra o nome flutuante para os outros.
    /// </summary>
    public class PlayerAvatar : MonoBehaviour
    {
        static readonly int MoveSpeed = Animator.StringToHash("MoveSpeed");
        static readonly int Gait = Animator.StringToHash("CurrentGait");
        static readonly int Strafing = Animator.StringToHash("IsStrafing");
        static readonly int StrafeX = Animator.StringToHash("StrafeDirectionX");
        static readonly int StrafeZ = Animator.StringToHash("StrafeDirectionZ");
        static readonly int FwdStrafe = Animator.StringToHash("ForwardStrafe");
        static readonly int InputHeld = Animator.StringToHash("MovementInputHeld");
        static readonly int InputPressed = Animator.StringToHash("MovementInputPressed");
        static readonly int Stopped = Animator.StringToHash("IsStopped");
        static readonly int Walking = Animator.StringToHash("IsWalking");
        static readonly int Crouch = Animator.StringToHash("IsCrouching");
        static readonly int Grounded = Animator.StringToHash("IsGrounded");
        static readonly int HeadLookY = Animator.StringToHash("HeadLookY");

        public Transform skinsRoot;

        PlayerController pc;
        Animator anim;
        Transform headBone;
        Vector3 lastPos, smoothVel;
        float stepDist;
        bool subscribed;

        public void Init(PlayerController owner)
        {
            pc = owner;
            int count = skinsRoot.childCount;
            // The skin index wraps over the children, so Skin 7 with 3 skins picks child 1.
            int pick = count == 0 ? 0 : pc.Skin.Value % count;
            for (int i = 0; i < count; i++) skinsRoot.GetChild(i).gameObject.SetActive(i == pick);
            // The flag stops the Init calls made by this handler from adding more handlers.
            if (!subscribed)
            {
                subscribed = true;
                pc.Skin.OnValueChanged += (_, s) => Init(pc);
            }
            anim = count > 0 ? skinsRoot.GetChild(pick).GetComponentInChildren<Animator>() : null;
            if (anim)
            {
                anim.applyRootMotion = false;
                headBone = anim.GetBoneTransform(HumanBodyBones.Head);
            }
            // Resetting lastPos keeps a skin change from reading as a sudden jump in velocity.
            lastPos = transform.position;
            ApplyRenderers();

            // Nome flutuando sobre quem os outros veem.
            if (!tag && !pc.IsOwner)
            {
                // The tag is built once, and only on copies this client does not own.
                var go = new GameObject("NameTag");
                go.layer = 2; // Ignore Raycast
                go.transform.SetParent(transform, false);
                go.transform.localPosition = Vector3.up * 2.15f;
                tag = go.AddComponent<TextMeshPro>();
                tag.font = UIKit.Garamond;
                tag.fontSize = 2.2f;
                tag.alignment = TextAlignmentOptions.Center;
                tag.color = UIKit.A(UIKit.Parchment, 0.85f);
                tag.rectTransform.sizeDelta = new Vector2(4f, 0.6f);
            }
        }
        TextMeshPro tag;

        bool visible = true;

        /// <summary>Mostra ou esconde o corpo para os outros jogadores.</summary>
        public void SetVisible(bool v)
        {
            visible = v;
            ApplyRenderers();
        }

        void ApplyRenderers()
        {
            if (pc == null) return;
            bool mine = pc.IsOwner;
            foreach (var r in skinsRoot.GetComponentsInChildren<Renderer>(true))
            {
                // Hiding affects only other players' copies. The owner's own renderers stay on.
                r.enabled = visible || mine;
                // While alive, the local player's body casts only shadows, and once dead it casts
                // none. Remote bodies render with shadows as usual.
                r.shadowCastingMode = mine
                    ? (pc.Alive ? UnityEngine.Rendering.ShadowCastingMode.ShadowsOnly : UnityEngine.Rendering.ShadowCastingMode.Off)
                    : UnityEngine.Rendering.ShadowCastingMode.On;
            }
        }

        void Update()
        {
            if (pc == null || !pc.IsSpawned) return;
            // The floor on dt avoids dividing by zero on a zero-length frame.
            float dt = Mathf.Max(Time.deltaTime, 0.0001f);
            Vector3 rawVel = (transform.position - lastPos) / dt;
            lastPos = transform.position;
            // Jumps faster than 20 m/s are treated as teleports and read as standing still.
            if (rawVel.magnitude > 20f) rawVel = Vector3.zero;
            // Suaviza o sinal antes do Animator: o delta de posição da rede é em "degraus", e sem
            // esse filtro a velocidade lida fica ondulando.
            smoothVel = Vector3.Lerp(smoothVel, rawVel, dt * 10f);
            // Speed and gait use horizontal movement only.
            Vector3 vel = new Vector3(smoothVel.x, 0, smoothVel.z);
            float speed = vel.magnitude;

            if (anim && anim.isActiveAndEnabled)
            {
                Vector3 local = transform.InverseTransformDirection(vel);
                // The unit direction in the avatar's own frame feeds the strafe blend. Below 0.15
                // m/s it counts as idle.
                Vector3 input = speed > 0.15f ? local / speed : Vector3.zero;
                bool moving = speed > 0.15f;
                // A speed of 3 m/s gives gait 2 and 5 m/s gives gait 3.
                int gait = !moving ? 0 : speed < 2f ? 1 : speed < 4.2f ? 2 : 3; // idle / walk / normal / fast
                anim.SetFloat(MoveSpeed, speed);
                anim.SetInteger(Gait, gait);
                anim.SetFloat(Strafing, 1f);
                anim.SetFloat(StrafeX, moving ? input.x : 0f);
                // When idle, the strafe direction is set to straight ahead.
                anim.SetFloat(StrafeZ, moving ? input.z : 1f);
                // Only clearly backward motion, with local z below -0.1, clears forward strafing.
                anim.SetFloat(FwdStrafe, local.z >= -0.1f ? 1f : 0f);
                anim.SetBool(InputHeld, moving);
                anim.SetBool(InputPressed, moving);
                anim.SetBool(Stopped, !moving);
                anim.SetBool(Walking, gait == 1);
                anim.SetBool(Crouch, pc.Crouching.Value);
                // Vertical speed of 3 m/s or more is read as airborne.
                anim.SetBool(Grounded, Mathf.Abs(smoothVel.y) < 3f);
                // A pitch of 85 maps to -1, and looking level maps to 0.
                anim.SetFloat(HeadLookY, -pc.Pitch.Value / 85f);
            }

            // No steps play while dead, while moving slower than 0.8 m/s, or while rising or
            // falling fast.
            if (pc.Alive && speed > 0.8f && Mathf.Abs(smoothVel.y) < 3f)
            {
                stepDist += speed * dt;
                float stride = speed > 4f ? 1.6f : 1.1f; // passada larga no trote
                // At 3 m/s the 1.1 stride is reached in about 0.37 s. Above 4 m/s the stride grows
                // to 1.6.
                if (stepDist > stride)
                {
                    // The overshoot past the stride is dropped, not carried into the next step.
                    stepDist = 0;
                    float gain = pc.Crouching.Value ? 0.12f : speed > 4f ? 0.6f : 0.3f;
                    // The owner hears their own steps at half the gain that others hear.
                    Sfx.At("passo", transform.position, pc.IsOwner ? gain * 0.5f : gain, 18f, 0.15f);
                }
            }
        }

        void LateUpdate()
        {
            // A tag cuida da própria visibilidade (alcance + config de nomes).
            if (tag)
            {
                var cam = Camera.main;
                // With no main camera the distance becomes 99, which hides the tag.
                float d = cam ? Vector3.Distance(cam.transform.position, tag.transform.position) : 99f;
                tag.text = pc.Name;
                tag.enabled = visible && d < 14f && Settings.ShowNames;
                if (cam) tag.transform.rotation = cam.transform.rotation; // billboard
                // The tag fades from invisible at 14 units to full 0.85 alpha at 8 units. At 11
                // units it is about 0.43.
                tag.alpha = Mathf.InverseLerp(14f, 8f, d) * 0.85f;
            }
            // A escala da cabeça segue o valor de rede, suavizada; em LateUpdate para valer por
            // cima do Animator.
            if (headBone && pc != null)
                headBone.localScale = Vector3.one * Mathf.Lerp(headBone.localScale.x, pc.HeadScale.Value, Time.deltaTime * 4f);
        }
    }
}
