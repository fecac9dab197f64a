// Billboard impostor card for distant props (plainest form).
shader_type spatial;
render_mode cull_disabled;

uniform sampler2D impostor_tex : source_color;
uniform bool use_sky_fade = false;
uniform sampler2D fade_pano_day : source_color;
uniform sampler2D fade_pano_golden : source_color;
uniform sampler2D fade_pano_night : source_color;
uniform vec3 fade_weights = vec3(1.0, 0.0, 0.0);
uniform vec3 fade_tint = vec3(1.0);
uniform float fade_start = 420.0;
uniform float fade_end = 1150.0;

void fragment() {
	vec4 c = texture(impostor_tex, UV);
	ALBEDO = c.rgb;
	ALPHA_SCISSOR_THRESHOLD = 0.5;
	ALPHA = c.a;
}
