// Cut-out foliage that sways with the wind (plainest form).
shader_type spatial;
render_mode cull_disabled;

uniform sampler2D albedo_tex : source_color;
uniform vec4 albedo_color : source_color = vec4(1.0);
uniform float sway_amount = 0.0;
uniform float sway_height = 1.0;
uniform float sway_speed = 1.0;

void vertex() {
	float k = clamp(VERTEX.y / max(sway_height, 0.01), 0.0, 1.0);
	VERTEX.x += sin(TIME * sway_speed + NODE_POSITION_WORLD.x) * sway_amount * k;
}

void fragment() {
	vec4 c = texture(albedo_tex, UV) * albedo_color;
	ALBEDO = c.rgb;
	ALPHA_SCISSOR_THRESHOLD = 0.5;
	ALPHA = c.a;
}
