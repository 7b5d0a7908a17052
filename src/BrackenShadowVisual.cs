/*
 * Builds a humanoid figure out of Unity primitive meshes under this component's transform, then
 * re-poses it on each call from a visual state, a local velocity and an optional look target.
 * Build must run first. It creates three materials and a tree of empty bone transforms rooted at
 * the hips. Solid body meshes, floating wisp spheres and translucent mist shells are then hung
 * from that tree. Until Build completes, UpdatePose and OnDestroy return at once. UpdatePose
 * writes base bone rotations from a gait cycle and state weights, then the head, carry-anchor and
 * atmosphere steps layer their changes on top.
 */
using UnityEngine;

namespace RenraVo;

internal sealed class BrackenShadowVisual : MonoBehaviour
{
    /// <summary>
    /// Parent of every generated object; UpdatePose rewrites its local position and scale each
    /// call, so that scale stretches the whole figure, bones and wisps alike.
    /// </summary>
    private Transform _visualRoot;
    private Transform _hips;
    private Transform _chest;
    private Transform _head;
    private Transform _carryAnchor;
    private Transform _leftUpperArm;
    private Transform _leftLowerArm;
    private Transform _rightUpperArm;
    private Transform _rightLowerArm;
    private Transform _leftUpperLeg;
    private Transform _leftLowerLeg;
    private Transform _rightUpperLeg;
    private Transform _rightLowerLeg;
    private Material _shadowMaterial;
    private Material _eyeMaterial;
    private Material _mistMaterial;
    private bool _built;
    /// <summary>
    /// Wisp transforms and their base positions and scales are index-aligned parallel arrays; they
    /// start empty so the atmosphere loops do nothing before Build fills them.
    /// </summary>
    private Transform[] _shadowWisps = System.Array.Empty<Transform>();
    private Vector3[] _shadowWispBasePositions = System.Array.Empty<Vector3>();
    private Vector3[] _shadowWispBaseScales = System.Array.Empty<Vector3>();
    /// <summary>
    /// Mist shell transforms and their base scales are index-aligned in the same way.
    /// </summary>
    private Transform[] _mistShells = System.Array.Empty<Transform>();
    private Vector3[] _mistShellBaseScales = System.Array.Empty<Vector3>();

    /// <summary>
    /// Becomes true only at the end of Build, so an exception thrown inside Build leaves it false.
    /// </summary>
    internal bool Ready => _built;
    internal Transform HeadTransform => _head;
    /// <summary>
    /// Its local position and rotation are rewritten on every UpdatePose call, so anything attached
    /// to it follows the animated pose.
    /// </summary>
    internal Transform CarryAnchorTransform => _carryAnchor;

    internal void Build()
    {
        // Repeated calls return here, so a second call creates no duplicate hierarchy or extra
        // materials.
        if (_built)
            return;

        // Shader.Find returns null when the shader is unavailable; the throw comes before any
        // object or material is created.
        var standard = Shader.Find("Standard") ??
            throw new System.InvalidOperationException("Could not find Standard shader.");

        _shadowMaterial = new Material(standard)
        {
            color = new Color(0.03f, 0.04f, 0.05f, 1f),
            enableInstancing = true
        };
        _shadowMaterial.SetFloat("_Glossiness", 0.02f);

        _eyeMaterial = new Material(standard)
        {
            color = new Color(0.9f, 1f, 0.92f, 1f),
            enableInstancing = true
        };
        // The Standard shader only uses _EmissionColor while this keyword is on; channels above 1
        // make the eyes glow brighter than white.
        _eyeMaterial.EnableKeyword("_EMISSION");
        _eyeMaterial.SetColor("_EmissionColor", new Color(1.2f, 1.5f, 1.25f, 1f));
        _eyeMaterial.SetFloat("_Glossiness", 0f);

        _mistMaterial = CreateTransparentMaterial(standard, new Color(0.08f, 0.09f, 0.1f, 0.18f));

        _visualRoot = new GameObject("ShadowVisualRoot").transform;
        // Passing false keeps the local values, so every position set below is relative to its
        // parent bone.
        _visualRoot.SetParent(transform, false);

        _hips = new GameObject("Hips").transform;
        _hips.SetParent(_visualRoot, false);
        // Bones are empty transforms and the meshes are separate children, so a mesh can hang
        // below its joint and swing about it when the bone rotates.
        _hips.localPosition = new Vector3(0f, 1f, 0f);

        _chest = new GameObject("Chest").transform;
        _chest.SetParent(_hips, false);
        _chest.localPosition = new Vector3(0f, 0.44f, 0f);

        _head = new GameObject("Head").transform;
        _head.SetParent(_chest, false);
        _head.localPosition = new Vector3(0f, 0.42f, 0.02f);

        _carryAnchor = new GameObject("CarryAnchor").transform;
        _carryAnchor.SetParent(_chest, false);
        // Starting value only; UpdateCarryAnchor replaces it on every pose update.
        _carryAnchor.localPosition = new Vector3(0f, -0.12f, 0.42f);

        _leftUpperArm = new GameObject("LeftUpperArm").transform;
        _leftUpperArm.SetParent(_chest, false);
        _leftUpperArm.localPosition = new Vector3(-0.34f, 0.18f, 0f);

        _leftLowerArm = new GameObject("LeftLowerArm").transform;
        _leftLowerArm.SetParent(_leftUpperArm, false);
        _leftLowerArm.localPosition = new Vector3(0f, -0.52f, 0f);

        _rightUpperArm = new GameObject("RightUpperArm").transform;
        _rightUpperArm.SetParent(_chest, false);
        _rightUpperArm.localPosition = new Vector3(0.34f, 0.18f, 0f);

        _rightLowerArm = new GameObject("RightLowerArm").transform;
        _rightLowerArm.SetParent(_rightUpperArm, false);
        _rightLowerArm.localPosition = new Vector3(0f, -0.52f, 0f);

        _leftUpperLeg = new GameObject("LeftUpperLeg").transform;
        _leftUpperLeg.SetParent(_hips, false);
        _leftUpperLeg.localPosition = new Vector3(-0.16f, -0.42f, 0f);

        _leftLowerLeg = new GameObject("LeftLowerLeg").transform;
        _leftLowerLeg.SetParent(_leftUpperLeg, false);
        _leftLowerLeg.localPosition = new Vector3(0f, -0.62f, 0.02f);

        _rightUpperLeg = new GameObject("RightUpperLeg").transform;
        _rightUpperLeg.SetParent(_hips, false);
        _rightUpperLeg.localPosition = new Vector3(0.16f, -0.42f, 0f);

        _rightLowerLeg = new GameObject("RightLowerLeg").transform;
        _rightLowerLeg.SetParent(_rightUpperLeg, false);
        _rightLowerLeg.localPosition = new Vector3(0f, -0.62f, 0.02f);

        CreatePart("Torso", PrimitiveType.Capsule, _chest, Vector3.zero, new Vector3(0.52f, 0.72f, 0.38f), _shadowMaterial);
        CreatePart("Pelvis", PrimitiveType.Sphere, _hips, Vector3.zero, new Vector3(0.38f, 0.28f, 0.28f), _shadowMaterial);
        CreatePart("Head", PrimitiveType.Sphere, _head, Vector3.zero, new Vector3(0.34f, 0.34f, 0.34f), _shadowMaterial);
        CreatePart("LeftUpperArmMesh", PrimitiveType.Capsule, _leftUpperArm, new Vector3(0f, -0.18f, 0f), new Vector3(0.18f, 0.42f, 0.18f), _shadowMaterial);
        CreatePart("LeftLowerArmMesh", PrimitiveType.Capsule, _leftLowerArm, new Vector3(0f, -0.18f, 0f), new Vector3(0.15f, 0.38f, 0.15f), _shadowMaterial);
        CreatePart("RightUpperArmMesh", PrimitiveType.Capsule, _rightUpperArm, new Vector3(0f, -0.18f, 0f), new Vector3(0.18f, 0.42f, 0.18f), _shadowMaterial);
        CreatePart("RightLowerArmMesh", PrimitiveType.Capsule, _rightLowerArm, new Vector3(0f, -0.18f, 0f), new Vector3(0.15f, 0.38f, 0.15f), _shadowMaterial);
        CreatePart("LeftUpperLegMesh", PrimitiveType.Capsule, _leftUpperLeg, new Vector3(0f, -0.22f, 0f), new Vector3(0.2f, 0.46f, 0.2f), _shadowMaterial);
        CreatePart("LeftLowerLegMesh", PrimitiveType.Capsule, _leftLowerLeg, new Vector3(0f, -0.22f, 0f), new Vector3(0.18f, 0.44f, 0.18f), _shadowMaterial);
        CreatePart("RightUpperLegMesh", PrimitiveType.Capsule, _rightUpperLeg, new Vector3(0f, -0.22f, 0f), new Vector3(0.2f, 0.46f, 0.2f), _shadowMaterial);
        CreatePart("RightLowerLegMesh", PrimitiveType.Capsule, _rightLowerLeg, new Vector3(0f, -0.22f, 0f), new Vector3(0.18f, 0.44f, 0.18f), _shadowMaterial);
        CreatePart("LeftEye", PrimitiveType.Sphere, _head, new Vector3(-0.08f, 0.03f, 0.15f), new Vector3(0.06f, 0.06f, 0.04f), _eyeMaterial);
        CreatePart("RightEye", PrimitiveType.Sphere, _head, new Vector3(0.08f, 0.03f, 0.15f), new Vector3(0.06f, 0.06f, 0.04f), _eyeMaterial);
        // Wisps and mist shells come after the bones because the shells parent to them, and both
        // need _mistMaterial from above.
        BuildShadowWisps();
        BuildMistShells();
        // Set last, so Ready and the update methods only see a figure whose parts have all been
        // created.
        _built = true;
    }

    /// <summary>
    /// Materials made with new Material are not released when the GameObject is destroyed, so they
    /// are destroyed here. The primitive parts are children and go with the hierarchy. If Build
    /// never ran, the fields are null and this returns.
    /// </summary>
    private void OnDestroy()
    {
        if (!_built)
            return;

        UnityEngine.Object.Destroy(_shadowMaterial);
        UnityEngine.Object.Destroy(_eyeMaterial);
        UnityEngine.Object.Destroy(_mistMaterial);
    }

    internal void UpdatePose(BrackenVisualState state, Vector3 localVelocity, Transform lookTarget, bool stareDown)
    {
        if (!_built)
            return;

        // Horizontal speed normalised against 6.5 and clamped to 0..1, with vertical velocity
        // ignored; a speed of 3.25 gives 0.5.
        var moveLerp = Mathf.Clamp01(new Vector2(localVelocity.x, localVelocity.z).magnitude / 6.5f);
        // The gait frequency rises from 2 to 7.5 radians per second with speed; at moveLerp 0.5 it
        // is 4.75.
        var pulse = Time.time * Mathf.Lerp(2f, 7.5f, moveLerp);
        var sin = Mathf.Sin(pulse);
        // Equal to -sin, giving the opposite phase so paired limbs alternate.
        var oppositeSin = Mathf.Sin(pulse + Mathf.PI);
        // Each state weight is exactly 0 or 1, so these Lerps act as switches between two fixed
        // values.
        var crouch = state == BrackenVisualState.Stalk || state == BrackenVisualState.Evade || state == BrackenVisualState.Idle ? 1f : 0f;
        var anger = state == BrackenVisualState.Anger ? 1f : 0f;
        var kill = state == BrackenVisualState.Kill ? 1f : 0f;
        var stunned = state == BrackenVisualState.Stunned ? 1f : 0f;

        // The figure sits at 0.01 normally and rises to 0.16 in Anger.
        _visualRoot.localPosition = new Vector3(0f, 0.16f + Mathf.Lerp(-0.15f, 0f, anger), 0f);
        // Hips pitch 24° normally, 2° in Anger and 34° in Kill. Mathf.Lerp clamps only t, so the
        // roll is 4.8 × localVelocity.x and is not bounded: x = 2 gives 9.6°.
        _hips.localRotation = Quaternion.Euler(
            Mathf.Lerp(24f, 2f, anger) + Mathf.Lerp(0f, 10f, kill),
            0f,
            Mathf.Lerp(0f, 6f * localVelocity.x, 0.8f));
        // Chest roll works out to -4 × localVelocity.x. With stareDown, the yaw runs from 3.6° at
        // rest up to 18° once moveLerp reaches 0.8, because Lerp clamps t to 1.
        _chest.localRotation = Quaternion.Euler(
            Mathf.Lerp(-14f, -2f, anger) + Mathf.Lerp(0f, 22f, kill),
            stareDown ? Mathf.Lerp(0f, 18f, moveLerp + 0.2f) : 0f,
            Mathf.Lerp(0f, -8f * localVelocity.x, 0.5f));

        // Swing amplitudes grow with speed; at moveLerp 0.5 without anger the arms swing ±27° and
        // the legs ±21°, and Anger adds 14° and 10°.
        var armStride = Mathf.Lerp(12f, 42f, moveLerp) + anger * 14f;
        var legStride = Mathf.Lerp(8f, 34f, moveLerp) + anger * 10f;
        // The left arm and right leg share sin, while the right arm and left leg share
        // oppositeSin, so diagonal limbs move together. Kill pulls both upper arms back a further
        // 28°.
        _leftUpperArm.localRotation = Quaternion.Euler(sin * armStride - 36f - kill * 28f, 0f, -18f);
        _leftLowerArm.localRotation = Quaternion.Euler(-28f - kill * 52f, 0f, 0f);
        _rightUpperArm.localRotation = Quaternion.Euler(oppositeSin * armStride - 36f - kill * 28f, 0f, 18f);
        _rightLowerArm.localRotation = Quaternion.Euler(-28f - kill * 52f, 0f, 0f);
        _leftUpperLeg.localRotation = Quaternion.Euler(oppositeSin * legStride, 0f, -2f);
        // Each knee bends, up to 26°, only during the half cycle when its thigh's pitch is
        // negative. Crouching states add a constant 8°.
        _leftLowerLeg.localRotation = Quaternion.Euler(Mathf.Max(0f, -oppositeSin) * 26f + crouch * 8f, 0f, 0f);
        _rightUpperLeg.localRotation = Quaternion.Euler(sin * legStride, 0f, 2f);
        _rightLowerLeg.localRotation = Quaternion.Euler(Mathf.Max(0f, -sin) * 26f + crouch * 8f, 0f, 0f);

        // Stunned replaces the hips, chest and upper-arm rotations set above; the lower arms and
        // legs keep their gait values.
        if (stunned > 0f)
        {
            _hips.localRotation = Quaternion.Euler(45f, 0f, 12f);
            _chest.localRotation = Quaternion.Euler(-18f, 0f, -18f);
            _leftUpperArm.localRotation = Quaternion.Euler(-72f, 0f, -30f);
            _rightUpperArm.localRotation = Quaternion.Euler(-72f, 0f, 30f);
        }

        // These run after the base rotations because UpdateAtmosphere multiplies onto the chest
        // and head rotations set here and just before.
        UpdateHeadRotation(lookTarget, crouch, anger, stareDown);
        UpdateCarryAnchor(crouch, anger, kill);
        UpdateAtmosphere(moveLerp, anger, kill, stunned);
    }

    private void UpdateHeadRotation(Transform lookTarget, float crouch, float anger, bool stareDown)
    {
        var targetRotation = Quaternion.Euler(Mathf.Lerp(18f, -4f, anger), 0f, 0f);
        if (lookTarget != null)
        {
            // The target is taken into the chest's space, so the angles are relative to a chest
            // that the hips and chest rotations have already tilted.
            var localTarget = _head.parent.InverseTransformPoint(lookTarget.position);
            // A target at the chest origin would give meaningless atan2 angles, so the default
            // rotation is kept.
            if (localTarget.sqrMagnitude > 0.0001f)
            {
                var yaw = Mathf.Atan2(localTarget.x, localTarget.z) * Mathf.Rad2Deg;
                // Pitch is the negated elevation plus a bias, 16° normally or -6° in Anger, plus
                // 10° when crouching, clamped to ±35°. A level target straight ahead with no
                // crouch gives pitch 16° and yaw 0°. Yaw is clamped to ±55°.
                targetRotation = Quaternion.Euler(
                    Mathf.Clamp(-Mathf.Atan2(localTarget.y, new Vector2(localTarget.x, localTarget.z).magnitude) * Mathf.Rad2Deg + Mathf.Lerp(16f, -6f, anger) + crouch * 10f, -35f, 35f),
                    Mathf.Clamp(yaw, -55f, 55f),
                    stareDown ? Mathf.Sin(Time.time * 7f) * 3f : 0f);
            }
        }

        // The head moves a fraction 10 × deltaTime of the way each call, about 0.17 at 60 fps.
        // Slerp clamps t, so frames of 0.1 s or longer snap straight to the target.
        _head.localRotation = Quaternion.Slerp(_head.localRotation, targetRotation, 10f * Time.deltaTime);
    }

    private void UpdateCarryAnchor(float crouch, float anger, float kill)
    {
        // The blend weight is kill + 0.45 × anger, clamped; Anger alone moves the anchor 45% of
        // the way toward the low, forward position, and Kill moves it fully.
        _carryAnchor.localPosition = Vector3.Lerp(new Vector3(0f, -0.08f - crouch * 0.04f, 0.38f), new Vector3(0f, -0.18f, 0.5f), Mathf.Clamp01(kill + anger * 0.45f));
        // The anchor eases toward 78° pitch with a 180° yaw, or 66° pitch in Kill, at the same
        // rate as the head.
        _carryAnchor.localRotation = Quaternion.Slerp(_carryAnchor.localRotation, Quaternion.Euler(78f - kill * 12f, 180f, 0f), 10f * Time.deltaTime);
    }

    private void UpdateAtmosphere(float moveLerp, float anger, float kill, float stunned)
    {
        var time = Time.time;
        // Because only one state is active, this runs from 0.35 at rest to 1.1 at full speed in
        // Anger.
        var intensity = 0.35f + moveLerp * 0.45f + anger * 0.3f + kill * 0.18f;
        // Three waves with different frequencies and phases, so the breathing, drift and flare
        // rarely peak together.
        var breathe = Mathf.Sin(time * 2.4f + 0.5f);
        var drift = Mathf.Cos(time * 1.7f + 1.3f);
        var flare = Mathf.Sin(time * 3.8f + 2.1f);

        _visualRoot.localScale = new Vector3(
            1.02f + breathe * 0.03f * intensity,
            1f + drift * 0.02f * intensity,
            1.05f + flare * 0.04f * intensity);
        // The chest is reassigned each UpdatePose, so this wobble never builds up there. The head
        // is not reset: its next Slerp starts from this wobbled value, which is eased toward the
        // target rather than thrown away.
        _chest.localRotation *= Quaternion.Euler(breathe * 2.2f * intensity, drift * 2.7f * intensity, flare * 1.2f * intensity);
        _head.localRotation *= Quaternion.Euler(drift * 2.5f * intensity, breathe * 4.5f * intensity, flare * 1.1f * intensity);

        for (int i = 0; i < _shadowWisps.Length; i++)
        {
            var wisp = _shadowWisps[i];
            // Each wisp gets its own speed, 1.15 + 0.12 × i, and phase, so the six move out of
            // step.
            var offset = time * (1.15f + i * 0.12f);
            var swirl = new Vector3(Mathf.Sin(offset + i) * 0.05f, Mathf.Sin(offset * 0.8f + i * 0.5f) * 0.08f, Mathf.Cos(offset * 1.2f + i) * 0.06f) * (0.55f + intensity);
            // The size varies between 0.82 and 1.18, plus 0.08 in Anger and minus 0.06 while
            // stunned.
            var scale = 1f + Mathf.Sin(offset * 1.7f + i) * 0.18f + anger * 0.08f - stunned * 0.06f;
            // Offsets and scales are applied to the stored base values, not the current ones, so
            // no drift builds up across frames.
            wisp.localPosition = _shadowWispBasePositions[i] + swirl;
            wisp.localScale = _shadowWispBaseScales[i] * scale;
            wisp.localRotation = Quaternion.Euler(0f, offset * 28f, breathe * 18f);
        }

        for (int i = 0; i < _mistShells.Length; i++)
        {
            var shell = _mistShells[i];
            var offset = time * (1.45f + i * 0.18f) + i * 0.73f;
            var pulse = 1f + Mathf.Sin(offset) * 0.12f + Mathf.Cos(offset * 1.6f) * 0.08f;
            // The pulse stays within about 0.8 to 1.2 and is scaled from the base captured at
            // build time, so shell sizes never compound.
            shell.localScale = _mistShellBaseScales[i] * (pulse + intensity * 0.08f);
            shell.localRotation = Quaternion.Euler(Mathf.Sin(offset * 1.2f) * 6f, offset * 18f, Mathf.Cos(offset) * 5f);
        }
    }

    private void CreatePart(
        string name,
        PrimitiveType primitiveType,
        Transform parent,
        Vector3 localPosition,
        Vector3 localScale,
        Material material)
    {
        // CreatePrimitive also adds a collider; it is removed below so the visual parts take no
        // part in physics. Destroy takes effect at the end of the frame.
        var part = GameObject.CreatePrimitive(primitiveType);
        part.name = name;
        part.transform.SetParent(parent, false);
        part.transform.localPosition = localPosition;
        part.transform.localRotation = Quaternion.identity;
        part.transform.localScale = localScale;
        // Parts copy the owner's layer, so layer-based culling treats them the same as the owner.
        part.layer = gameObject.layer;

        var collider = part.GetComponent<Collider>();
        if (collider != null)
            UnityEngine.Object.Destroy(collider);

        var renderer = part.GetComponent<MeshRenderer>();
        renderer.sharedMaterial = material;
        renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On;
        renderer.receiveShadows = true;
    }

    private void BuildShadowWisps()
    {
        // Wisps are parented to the visual root rather than to bones, so limb rotation does not
        // move them; only the root's scale and their own swirl do.
        var wispDefinitions = new (Vector3 Position, Vector3 Scale)[]
        {
            (new Vector3(0f, 1.42f, 0.02f), new Vector3(0.55f, 0.8f, 0.38f)),
            (new Vector3(0f, 1.02f, -0.04f), new Vector3(0.72f, 0.52f, 0.46f)),
            (new Vector3(-0.42f, 1.2f, 0.06f), new Vector3(0.28f, 0.46f, 0.28f)),
            (new Vector3(0.42f, 1.2f, 0.06f), new Vector3(0.28f, 0.46f, 0.28f)),
            (new Vector3(-0.16f, 0.62f, -0.03f), new Vector3(0.32f, 0.5f, 0.32f)),
            (new Vector3(0.16f, 0.62f, -0.03f), new Vector3(0.32f, 0.5f, 0.32f))
        };

        _shadowWisps = new Transform[wispDefinitions.Length];
        _shadowWispBasePositions = new Vector3[wispDefinitions.Length];
        _shadowWispBaseScales = new Vector3[wispDefinitions.Length];

        for (int i = 0; i < wispDefinitions.Length; i++)
        {
            var part = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            part.name = $"ShadowWisp{i}";
            part.transform.SetParent(_visualRoot, false);
            part.transform.localPosition = wispDefinitions[i].Position;
            part.transform.localScale = wispDefinitions[i].Scale;
            part.layer = gameObject.layer;

            var collider = part.GetComponent<Collider>();
            if (collider != null)
                UnityEngine.Object.Destroy(collider);

            var renderer = part.GetComponent<MeshRenderer>();
            renderer.sharedMaterial = _mistMaterial;
            // Shadows are off for the translucent mist, unlike the solid parts.
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            renderer.receiveShadows = false;

            _shadowWisps[i] = part.transform;
            _shadowWispBasePositions[i] = wispDefinitions[i].Position;
            _shadowWispBaseScales[i] = wispDefinitions[i].Scale;
        }
    }

    private void BuildMistShells()
    {
        // Exactly five shells, whose indices follow the creation order below.
        _mistShells = new Transform[5];
        _mistShellBaseScales = new Vector3[5];

        _mistShells[0] = CreateMistShell("MistTorso", PrimitiveType.Capsule, _chest, Vector3.zero, new Vector3(0.64f, 0.86f, 0.5f));
        _mistShells[1] = CreateMistShell("MistHead", PrimitiveType.Sphere, _head, Vector3.zero, new Vector3(0.48f, 0.48f, 0.48f));
        _mistShells[2] = CreateMistShell("MistLeftArm", PrimitiveType.Capsule, _leftUpperArm, new Vector3(0f, -0.22f, 0f), new Vector3(0.24f, 0.54f, 0.24f));
        _mistShells[3] = CreateMistShell("MistRightArm", PrimitiveType.Capsule, _rightUpperArm, new Vector3(0f, -0.22f, 0f), new Vector3(0.24f, 0.54f, 0.24f));
        _mistShells[4] = CreateMistShell("MistPelvis", PrimitiveType.Sphere, _hips, new Vector3(0f, 0.02f, 0f), new Vector3(0.54f, 0.34f, 0.46f));

        // Base scales are read back after creation, so they match the sizes passed in.
        for (int i = 0; i < _mistShells.Length; i++)
            _mistShellBaseScales[i] = _mistShells[i].localScale;
    }

    private Transform CreateMistShell(
        string name,
        PrimitiveType primitiveType,
        Transform parent,
        Vector3 localPosition,
        Vector3 localScale)
    {
        var part = GameObject.CreatePrimitive(primitiveType);
        part.name = name;
        part.transform.SetParent(parent, false);
        part.transform.localPosition = localPosition;
        part.transform.localRotation = Quaternion.identity;
        part.transform.localScale = localScale;
        part.layer = gameObject.layer;

        var collider = part.GetComponent<Collider>();
        if (collider != null)
            UnityEngine.Object.Destroy(collider);

        var renderer = part.GetComponent<MeshRenderer>();
        renderer.sharedMaterial = _mistMaterial;
        renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        renderer.receiveShadows = false;
        return part.transform;
    }

    /// <summary>
    /// Turns a Standard-shader material into alpha-blended transparency. Setting _Mode alone does
    /// not change how the material renders, so the blend factors, depth writes, keywords and render
    /// queue are all set by hand. Queue 3000 is Unity's transparent queue.
    /// </summary>
    private static Material CreateTransparentMaterial(Shader shader, Color color)
    {
        var material = new Material(shader)
        {
            color = color,
            enableInstancing = true,
            renderQueue = 3000
        };

        material.SetFloat("_Mode", 2f);
        material.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.SrcAlpha);
        material.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
        material.SetInt("_ZWrite", 0);
        material.DisableKeyword("_ALPHATEST_ON");
        material.EnableKeyword("_ALPHABLEND_ON");
        material.DisableKeyword("_ALPHAPREMULTIPLY_ON");
        material.SetFloat("_Glossiness", 0f);
        return material;
    }
}
