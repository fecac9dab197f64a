// River and pond water (plainest form).
shader_type spatial;
render_mode cull_disabled;

uniform sampler2D noise_tex;
uniform bool is_pond = false;

void fragment() {
	float n = texture(noise_tex, UV + vec2(TIME * 0.02)).r;
	ALBEDO = mix(vec3(0.2, 0.5, 0.8), vec3(0.4, 0.7, 0.95), n);
	ROUGHNESS = 0.1;
	ALPHA = 0.8;
}
