// X-ray overlay: the pig's silhouette seen through what hides him (plainest form).
shader_type spatial;
render_mode unshaded, depth_test_disabled, cull_back;

void fragment() {
	ALBEDO = vec3(1.0, 0.62, 0.72);
	ALPHA = 0.45;
}
