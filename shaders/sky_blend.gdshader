// Sky: day, golden and night panoramas blended by weight over a gradient (plainest form).
shader_type sky;

uniform sampler2D pano_day : source_color;
uniform sampler2D pano_golden : source_color;
uniform sampler2D pano_night : source_color;
uniform float has_day = 0.0;
uniform float has_golden = 0.0;
uniform float has_night = 0.0;
uniform float w_day = 1.0;
uniform float w_golden = 0.0;
uniform float w_night = 0.0;
uniform vec4 top_color : source_color = vec4(0.3, 0.55, 0.9, 1.0);
uniform vec4 horizon_color : source_color = vec4(0.75, 0.85, 0.95, 1.0);
uniform vec4 tint : source_color = vec4(1.0);
uniform vec4 sun_color : source_color = vec4(1.0);

void sky() {
	vec3 grad = mix(horizon_color.rgb, top_color.rgb, clamp(EYEDIR.y, 0.0, 1.0));
	vec3 pano = texture(pano_day, SKY_COORDS).rgb * w_day * has_day
		+ texture(pano_golden, SKY_COORDS).rgb * w_golden * has_golden
		+ texture(pano_night, SKY_COORDS).rgb * w_night * has_night;
	float have = w_day * has_day + w_golden * has_golden + w_night * has_night;
	COLOR = mix(grad, pano, clamp(have, 0.0, 1.0)) * tint.rgb;
}
